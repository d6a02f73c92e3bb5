using System.IO;

// Members that SupportWindow calls and .NET Framework 4.8 lacks.
internal static class NetFrameworkExtensions
{
    extension(TextBox textBox)
    {
        // .NET Framework and Mono have no placeholder to show: the text is not kept.
        public string PlaceholderText
        {
            set { }
        }
    }

    extension(File)
    {
        // Works in two steps, so destFileName does not exist between Delete and Move.
        public static void Move(string sourceFileName, string destFileName, bool overwrite)
        {
            if (overwrite && File.Exists(destFileName))
            {
                File.Delete(destFileName);
            }
            File.Move(sourceFileName, destFileName);
        }
    }

    extension(Stream stream)
    {
        public void Write(byte[] buffer) => stream.Write(buffer, 0, buffer.Length);
    }

    extension<T>(IEnumerable<T> source)
    {
        // Example: with 10 items and a count of 4, 6 are skipped. A count above the size returns
        // every item.
        public IEnumerable<T> TakeLast(int count)
        {
            var items = source.ToList();
            return items.Skip(Math.Max(0, items.Count - count));
        }
    }
}
