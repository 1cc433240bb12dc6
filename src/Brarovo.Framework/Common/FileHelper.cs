namespace Brarovo.Framework.Common
{
    using System;
    using System.IO;
    using System.Linq;

    public static class FileHelper
    {
        /// <summary>
        /// Replaces each character that a file name may not hold with <paramref name="replacement"/>.
        /// </summary>
        public static string NormalizeFileName(this string fileName, char replacement)
        {
            if (fileName == null)
            {
                throw new ArgumentNullException(nameof(fileName));
            }

            var invalidChars = Path.GetInvalidFileNameChars();
            return new string(fileName.Select(c => invalidChars.Contains(c) ? replacement : c).ToArray());
        }
    }
}
