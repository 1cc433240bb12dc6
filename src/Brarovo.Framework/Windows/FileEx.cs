/*
 * Moves and copies files while reporting the bytes done through IProgress<long>. A move checks
 * cancellation once, before File.Move, and then reports the target's whole length. A copy reports
 * a running total after each chunk of up to 80 KB.
 */
namespace Brarovo.Framework.Windows
{
    using System;
    using System.IO;
    using System.Threading;

    /// <summary>
    /// File moves and copies that report the bytes done and can be cancelled.
    /// </summary>
    public static class FileEx
    {
        private const int BufferSize = 81920;

        public static void MoveWithProgress(string source, string target, IProgress<long> progress, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            File.Move(source, target);
            // A move gives a single report: the full size of the moved file.
            progress?.Report(new FileInfo(target).Length);
        }

        public static void CopyWithProgress(string source, string target, IProgress<long> progress, CancellationToken cancellationToken)
        {
            using (var input = File.OpenRead(source))
            using (var output = File.Create(target))
            {
                var buffer = new byte[BufferSize];
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // Cancellation is checked after each read and before its write, so a cancelled
                    // copy leaves a partly written target. Reports are cumulative: a 200,000-byte
                    // file reports 81920, 163840, then 200000.
                    cancellationToken.ThrowIfCancellationRequested();
                    output.Write(buffer, 0, read);
                    progress?.Report(output.Position);
                }
            }
        }
    }
}
