namespace DrataNo
{
    /// <summary>
    /// A new tester board found on USB and listed by the legacy device API.
    /// </summary>
    public class FliNewTester
    {
        public FliNewTester(FliPro.FliDeviceId deviceId)
        {
            DeviceId = deviceId;
        }

        public FliPro.FliDeviceId DeviceId { get; private set; }

        public override string ToString()
        {
            return DeviceId.Name + " " + DeviceId.Model;
        }
    }
}
