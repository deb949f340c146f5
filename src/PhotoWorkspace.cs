/*
 * Creates a uniquely named work folder under the temp folder or a given parent. Dispose deletes it
 * with all its contents and ignores IO and access errors, so the folder may remain afterwards.
 */
using System;
using System.IO;
namespace Velmevan.Media
{
    sealed class PhotoWorkspace : IDisposable
    {
        public readonly string Folder;
        public PhotoWorkspace(string parent = null)
        {
            Folder = Path.Combine(parent ?? Path.GetTempPath(), ".velmevan-photo-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
        }
        public string File(string name) { return Path.Combine(Folder, name); }
        public void Dispose()
        {
            try { Directory.Delete(Folder, true); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
