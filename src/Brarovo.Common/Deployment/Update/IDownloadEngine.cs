namespace Brarovo.Common.Deployment.Update
{
    using System;
    using System.Threading.Tasks;
    using System.Collections.Generic;
    using System.Threading;

    public interface IDownloadEngine
    {
        /// <summary>
        /// Each tuple pairs a source Uri with a string; the batch is created asynchronously before
        /// Run downloads anything.
        /// </summary>
        Task<IDownloadFileBatch> CreateBatchAsync(IEnumerable<ValueTuple<Uri, string>> fileset);
    }

    public interface IDownloadFileBatch
    {        
        /// <summary>
        /// Загружает указанные файлы, помещает их в кеш.
        /// </summary>
        /// <param name="progress"> Объект для отслеживания хода операции. </param>
        /// <param name="token"> Токен отмены операции. </param>
        /// <returns> Возвращает абсолютные пути к загруженным файлам. </returns>
        Task<string[]> Run(IProgress<DownloadProgressInfo> progress, CancellationToken token);
        
        void Suspend();
        
        void Resume();

        /// <summary>
        /// Sizes are long, so totals beyond int.MaxValue do not overflow.
        /// </summary>
        long CachedSize { get; }
        
        long TotalSize { get; }
    }
}
