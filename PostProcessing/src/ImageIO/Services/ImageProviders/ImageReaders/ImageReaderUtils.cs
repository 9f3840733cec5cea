namespace ImageIO.Services.ImageProviders.ImageReaders
{
    public static class ImageReaderUtils
    {
        /// <summary>
        /// Each search gets new readers, since a reader keeps the directory it reads.
        /// </summary>
        private static readonly Func<IImageReader>[] CreateReaders = [() => new ImageFileReader()];

        /// <summary>
        /// Returns null and the first reader that can read the directory; when none can, returns
        /// each reader's name with the reason it cannot.
        /// </summary>
        public static List<(string ReaderName, string Reason)> FindReaderFor(string directory, out IImageReader reader)
        {
            var reasons = new List<(string ReaderName, string Reason)>();
            foreach (var createReader in CreateReaders)
            {
                var candidate = createReader();
                var reason = candidate.CheckDirectory(directory);
                if (reason == null)
                {
                    reader = candidate;
                    return null;
                }

                reasons.Add((candidate.Name, reason));
            }

            reader = null;
            return reasons;
        }
    }
}
