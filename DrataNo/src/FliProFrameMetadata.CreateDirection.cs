
/*
 * Unpacks a raw word into a signed direction: the masked magnitude is divided down, and a flag bit
 * sets the sign.
 */
namespace DrataNo
{
    public partial class FliProFrameMetadata
    {
        public double CreateDirection(uint rawData)
        {
            double theta = (rawData & DIRECTION_DEGREES_MASK);
            theta = theta / DIRECTION_DEGREES_DIVISOR;
            // A clear flag bit makes the angle negative; a set bit keeps it positive.
            if ((rawData & DIRECTION_FLAG_MASK) == 0)
                theta *= -1;
            return theta;
        }
    }
}
