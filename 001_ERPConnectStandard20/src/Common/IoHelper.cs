/*
 * Wraps file deletion and opening in bounded retry loops that pause 50 milliseconds between
 * attempts, so short-lived locks held by other processes are waited out. Each open helper passes a
 * File.Open delegate to OpenFileRetry. OpenFileRetry retries only on sharing violations, which it
 * recognises from the low 16 bits of the exception's HResult. Helpers whose mode may create a file
 * first create its parent directory. OpenFileRetryWrite turns a file-already-exists error into
 * FileExistsException carrying the path.
 */
using System;
using System.IO;
using System.Threading;
using FormattableString = System.FormattableString;

namespace Wellano.Common {
    public sealed class FileExistsException : IOException {
        /// <summary>
        /// Static so the message can be built inside the base constructor call; an empty path is
        /// rejected before the exception is created.
        /// </summary>
        private static string GetMessage(string path) {
            if (string.IsNullOrEmpty(path))
                throw new ArgumentNullOrEmptyException(nameof(path));

            return FormattableString.Invariant($"The file '{path}' exists.");
        }

        public string Path { get; }

        public FileExistsException(string path, int hResult) : base(GetMessage(path), hResult) {
            Path = path;
        }
    }

    internal static class IoHelper {
        private const int MaxTries = 10;
        private const int SleepTimeout = 50;

        /// <summary>
        /// Makes up to ten attempts. IO and access-denied errors are swallowed and retried, and
        /// after the tenth failure it returns without throwing. DirectoryNotFoundException and
        /// non-IO exceptions propagate from the first attempt.
        /// </summary>
        public static void DeleteFileRetry(string fileName) {
            for (var failedTries = 0; MaxTries > failedTries; failedTries++) {
                try {
                    File.Delete(fileName);
                    return;
                } catch (IOException e) when (!(e is DirectoryNotFoundException)) {
                } catch (UnauthorizedAccessException) {
                }
                Thread.Sleep(SleepTimeout);
            }
        }

        /// <summary>
        /// Win32 error numbers, compared only against the low word of an HResult.
        /// </summary>
        private enum IoError : ushort {
            FileExists = 80,
            SharingViolation = 32,
        }

        /// <summary>
        /// An HResult of 0x80070020 has low word 0x20, which is 32, so it matches SharingViolation.
        /// </summary>
        private static bool IsErrorCode(int hResult, IoError error) => (ushort) error == (ushort) hResult;

        public static int GetHResult(IOException ioException) {
            if (ioException == null)
                throw new ArgumentNullException(nameof(ioException));

            // Reads HResult from the exception's serialized data via GetObjectData.
            var info = new System.Runtime.Serialization.SerializationInfo(typeof (IOException),
                new System.Runtime.Serialization.FormatterConverter());
            ioException.GetObjectData(info, default(System.Runtime.Serialization.StreamingContext));
            return info.GetInt32("HResult");
        }

        private static FileStream OpenFileRetry(Func<FileStream> open) {
            // Nine guarded attempts run in this loop; any IOException other than a sharing
            // violation escapes at once. A tenth attempt follows the loop.
            for (var tries = 1; MaxTries > tries; tries++) {
                try {
                    return open();
                } catch (IOException e) when (IsErrorCode(GetHResult(e), IoError.SharingViolation)) {
                    Thread.Sleep(SleepTimeout);
                }
            }

            // last attempt; any exception is passed on to the caller
            return open();
        }

        public static FileStream OpenFileRetryRead(string path, FileShare fileShare) {
            return OpenFileRetry(
                delegate {
                    return File.Open(path, FileMode.Open, FileAccess.Read, fileShare);
                });
        }



        public static FileStream OpenOrCreateFileRetryReadWrite(string path) {
            CreateDirectory(path);

            return OpenFileRetry(
                delegate {
                    return File.Open(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                });
        }

        /// <summary>
        /// A bare file name such as "a.txt" has an empty directory name and throws here, so every
        /// helper that calls this needs a path with a directory part.
        /// </summary>
        private static void CreateDirectory(string path) {
            var directoryInfo = Path.GetDirectoryName(path);

            if (string.IsNullOrEmpty(directoryInfo)) {
                throw new ArgumentException(
                    FormattableString.Invariant($"Could not determine directory name of path '{path}'"), nameof(path));
            }

            Directory.CreateDirectory(directoryInfo);
        }

        public static FileStream OpenFileRetryAppend(string path, FileShare fileShare) {
            CreateDirectory(path);

            return OpenFileRetry(
                delegate {
                    return File.Open(path, FileMode.Append, FileAccess.Write, fileShare);
                });
        }

        public static FileStream OpenFileRetryWrite(string path, FileMode fileMode, FileShare fileShare) {
            // Only modes that can create the file create its directory first; Open and Truncate
            // expect the directory to exist.
            switch (fileMode) {
                    case FileMode.CreateNew:
                    case FileMode.Create:
                    case FileMode.OpenOrCreate:
                    case FileMode.Append:
                    CreateDirectory(path);
                    break;
            }

            try {
                return OpenFileRetry(
                    delegate {
                        return File.Open(path, fileMode, FileAccess.Write, fileShare);
                    });
            } catch(IOException e) when (IsErrorCode(GetHResult(e), IoError.FileExists)) {
                throw new FileExistsException(path, GetHResult(e));
            }
        }
    }
}
