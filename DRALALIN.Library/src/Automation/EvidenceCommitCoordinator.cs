/*
 * Finishes an evidence transaction under a file lock. CompleteAsync runs once per handle: it
 * writes a UTC timestamp to a temporary file and renames it to commit.complete. It then deletes
 * the transaction directory, and its parent if that is left empty, and finally disposes the lock.
 * ReleaseForRecovery only disposes the lock, which closes its stream and removes the lock's
 * directory when that directory is empty.
 */
using System.Security.Cryptography;
using System.Text.Json;
using DRALALIN.Engine;

namespace DRALALIN.Automation;

/// <summary>
/// 证据包提交句柄。完成时写入 commit.complete 标记，随后移除交易目录
/// （以及变空的父目录），最后释放提交文件锁。
/// </summary>
public sealed class EvidencePackCommit
{
    private readonly string _transactionDirectory;
    private readonly EvidenceCommitFileLock _commitLock;
    private int _completed;

    internal EvidencePackCommit(string transactionDirectory, EvidenceCommitFileLock commitLock)
    {
        _transactionDirectory = transactionDirectory;
        _commitLock = commitLock;
    }

    public async Task CompleteAsync()
    {
        // Only the first call swaps 0 to 1 and proceeds; later or concurrent calls return at once,
        // and even the early return below still releases the lock through the finally block.
        if (Interlocked.Exchange(ref _completed, 1) != 0)
        {
            return;
        }

        try
        {
            if (!Directory.Exists(_transactionDirectory))
            {
                return;
            }

            string complete = Path.Combine(_transactionDirectory, "commit.complete");
            // Writing under a random suffix and then moving over the final name means
            // commit.complete only ever appears fully written; an existing marker is overwritten.
            string temporaryCompletion = complete + $".tmp-{Guid.NewGuid():N}";
            await File.WriteAllTextAsync(
                temporaryCompletion,
                RuntimeClock.UtcNow.ToString("O"),
                new System.Text.UTF8Encoding(false));

            File.Move(temporaryCompletion, complete, overwrite: true);

            // Cleanup errors are logged and swallowed, so a failed delete leaves the marker in
            // place and the finally block still releases the lock.
            try
            {
                Directory.Delete(_transactionDirectory, recursive: true);
                string? parent = Path.GetDirectoryName(_transactionDirectory);
                if (parent is not null && Directory.Exists(parent) && !Directory.EnumerateFileSystemEntries(parent).Any())
                {
                    Directory.Delete(parent);
                }
            }
            catch (Exception cleanupException)
            {
                AppDiagnostics.Write("EvidenceCommitCleanup", cleanupException);
            }
        }
        finally
        {
            _commitLock.Dispose();
        }
    }

    public void ReleaseForRecovery()
    {
        _commitLock.Dispose();
    }
}

internal sealed class EvidenceCommitFileLock : IDisposable
{
    private FileStream? _stream;
    private readonly string? _directory;

    public EvidenceCommitFileLock(FileStream stream)
    {
        _stream = stream;
        _directory = Path.GetDirectoryName(stream.Name);
    }

    public void Dispose()
    {
        // Swapping in null lets Dispose be called repeatedly, from CompleteAsync and
        // ReleaseForRecovery alike, while the stream is closed only once.
        FileStream? stream = Interlocked.Exchange(ref _stream, null);
        stream?.Dispose();
        if (_directory is null || !Directory.Exists(_directory))
        {
            return;
        }

        try
        {
            if (!Directory.EnumerateFileSystemEntries(_directory).Any())
            {
                Directory.Delete(_directory);
            }
        }
        catch (IOException)
        {
            // 目录无法删除时保留。
        }
    }
}
