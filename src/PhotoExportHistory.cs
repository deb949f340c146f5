/*
 * Pairs one export job's settings with its photos still to export.
 */
using System.Collections.Generic;

namespace Velmevan.Media
{
    sealed class PhotoExportHistory
    {
        public PhotoExport Settings;
        /// <summary>
        /// As a set, it holds each pending photo only once.
        /// </summary>
        public readonly HashSet<Photo> Pending = new HashSet<Photo>();
    }
}
