namespace DrataNo
{
    /// <summary>
    /// One name in the lists of saved tool settings and tool sequences (the file name without
    /// its extension).
    /// </summary>
    public class StringListEntry
    {
        public StringListEntry(string text)
        {
            Text = text;
        }

        public string Text { get; set; }

        public override string ToString()
        {
            return Text;
        }
    }
}
