/*
 * Wraps the System.IO.Abstractions file system so that each overridden accessor checks a
 * configuration flag before returning the base implementation. When the flag is off, or no
 * settings were supplied, the accessor throws ForbiddenAccessException instead. The settings are
 * read once, in the constructor, so a given instance keeps the same answer for its whole lifetime.
 */
using System.IO.Abstractions;
using Microsoft.Extensions.Options;
using RENLAREL.Exceptions;
using RENLAREL.Models.AppConfiguration;

namespace RENLAREL.Services
{
    public class AppFileSystem : FileSystem
    {
        private readonly CoreSettings _settings;

        public AppFileSystem(IOptionsSnapshot<CoreSettings> settings)
        {
            // A null options object leaves _settings null, and CheckFileSystemAccess then treats
            // that the same as access being disabled.
            _settings = settings?.Value;
        }

        public override IDirectory Directory
        {
            get
            {
                // The check runs on every property read, not once per object, but an IDirectory
                // already returned stays usable without further checks.
                CheckFileSystemAccess();
                return base.Directory;
            }
        }

        public override IFile File
        {
            get
            {
                CheckFileSystemAccess();
                return base.File;
            }
        }

        public override IFileInfoFactory FileInfo
        {
            get
            {
                CheckFileSystemAccess();
                return base.FileInfo;
            }
        }

        public override IFileStreamFactory FileStream
        {
            get
            {
                CheckFileSystemAccess();
                return base.FileStream;
            }
        }

        public override IPath Path
        {
            get
            {
                CheckFileSystemAccess();
                return base.Path;
            }
        }

        public override IDirectoryInfoFactory DirectoryInfo
        {
            get
            {
                CheckFileSystemAccess();
                return base.DirectoryInfo;
            }
        }

        public override IDriveInfoFactory DriveInfo
        {
            get
            {
                CheckFileSystemAccess();
                return base.DriveInfo;
            }
        }

        public override IFileSystemWatcherFactory FileSystemWatcher
        {
            get
            {
                CheckFileSystemAccess();
                return base.FileSystemWatcher;
            }
        }

        private void CheckFileSystemAccess()
        {
            // Both a missing settings object and FileSystemAccessEnabled set to false lead to the
            // exception; only an explicit true lets the call through.
            if (_settings == null || !_settings.FileSystemAccessEnabled)
            {
                throw new ForbiddenAccessException("Access to this directory is restricted");
            }
        }
    }
}
