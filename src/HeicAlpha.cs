/*
 * Finds the item ID of the alpha auxiliary image for a HEIF master item by walking ISO BMFF boxes,
 * without decoding pixels. Find locates the first top-level meta box and its iprp and iref
 * children. AlphaItems turns auxC alpha URNs into item IDs through ipco indices and ipma
 * associations. AlphaReference then returns the alpha item whose auxl reference names the primary.
 * All helpers share one reader and set the stream Position before each read; zero means none
 * found.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace Velmevan.Media
{
    /* HEIF combines alpha by reference in container metadata, not by decoding the image.
       A small bounded metadata walk identifies only alpha auxiliary items for the requested master image. */
    internal static class HeicAlpha
    {
        /// <summary>
        /// Data is the offset just after the box header; End is the offset just past the whole box.
        /// </summary>
        private struct Box
        {
            public string Type;
            public long Data;
            public long End;
        }

        /// <summary>
        /// Reads a big-endian unsigned value, e.g. bytes 00 00 01 0A with bytes 4 give 266.
        /// </summary>
        private static uint Number(BinaryReader reader, int bytes)
        {
            uint v = 0;
            for (int i = 0; i < bytes; i++) v = (v << 8) | reader.ReadByte();
            return v;
        }

        /// <summary>
        /// Lazily yields sibling boxes in [start, end). It seeks to each header itself, so callers
        /// may move the stream between items.
        /// </summary>
        private static IEnumerable<Box> Children(BinaryReader reader, long start, long end)
        {
            long size = 0;
            for (long pos = start; pos <= end - 8; pos += size)
            {
                reader.BaseStream.Position = pos;
                size = Number(reader, 4);
                string type = Encoding.ASCII.GetString(reader.ReadBytes(4));
                // A size of 1 means a 64-bit size follows the type.
                if (size == 1) size = (long)Number(reader, 4) << 32 | Number(reader, 4);
                if (size == 0) size = end - pos;
                long data = reader.BaseStream.Position;
                // Rejecting sizes below the header length makes pos advance by at least 8, so the
                // loop always ends; a truncated or oversized box stops the scan.
                if (size < data - pos || size > end - pos) yield break;
                yield return new Box { Type = type, Data = data, End = pos + size };
            }
        }

        private static uint AlphaReference(BinaryReader reader, Box references, uint primary, HashSet<uint> alpha, CancellationToken token)
        {
            reader.BaseStream.Position = references.Data;
            // iref is a full box: version 0 uses 16-bit item IDs, otherwise 32-bit, and Children
            // skips its 4 version/flags bytes.
            int idSize = reader.ReadByte() == 0 ? 2 : 4;
            foreach (Box item in Children(reader, references.Data + 4, references.End))
            {
                token.ThrowIfCancellationRequested();
                if (item.Type != "auxl" || item.End - item.Data < idSize + 2) continue;
                // In an auxl entry the source item is the alpha image and the listed targets are
                // the images it belongs to.
                uint anchor = Number(reader, idSize), count = Number(reader, 2);
                if (!alpha.Contains(anchor)) continue;
                for (uint i = 0; i < count && reader.BaseStream.Position <= item.End - idSize; i++)
                    if (Number(reader, idSize) == primary) return anchor;
            }
            return 0;
        }

        /// <summary>
        /// ipco property indices are 1-based, so index is bumped before any skip.
        /// </summary>
        private static HashSet<uint> AlphaItems(BinaryReader reader, Box properties, CancellationToken token)
        {
            // Materialised because the boxes are scanned twice and the shared reader moves in
            // between.
            Box[] boxes = Children(reader, properties.Data, properties.End).ToArray();
            // With no ipco, the default box has Data and End 0, so no properties are read.
            Box container = boxes.FirstOrDefault(b => b.Type == "ipco");
            var alpha = new HashSet<uint>();
            uint index = 0;
            foreach (Box property in Children(reader, container.Data, container.End))
            {
                token.ThrowIfCancellationRequested();
                ++index;
                if (property.Type != "auxC" || property.End - property.Data <= 4) continue;
                reader.BaseStream.Position = property.Data + 4;
                // Skips auxC's version/flags and keeps at most 64 bytes, cut at the first NUL.
                byte[] bytes = reader.ReadBytes((int)Math.Min(64, property.End - property.Data - 4));
                string urn = Encoding.ASCII.GetString(bytes).Split((char)0)[0];
                /* Both URNs mark alpha auxiliary images, not HEVC depth maps. */
                if (urn == "urn:mpeg:hevc:2015:auxid:1" || urn == "urn:mpeg:mpegB:cicp:systems:auxiliary:alpha") alpha.Add(index);
            }
            var result = new HashSet<uint>();
            if (alpha.Count == 0) return result;
            foreach (Box assoc in boxes.Where(b => b.Type == "ipma" && b.End - b.Data >= 8))
            {
                reader.BaseStream.Position = assoc.Data;
                // ipma flag bit 0 selects 2-byte associations; the mask drops the top essential
                // bit, e.g. byte 0x83 gives property 3.
                int idSize = reader.ReadByte() == 0 ? 2 : 4, propertySize = (Number(reader, 3) & 1) == 0 ? 1 : 2;
                uint propertyMask = propertySize == 1 ? 0x7Fu : 0x7FFFu;
                uint entries = Number(reader, 4);
                for (uint i = 0; i < entries && reader.BaseStream.Position <= assoc.End - idSize - 1; i++)
                {
                    token.ThrowIfCancellationRequested();
                    uint itemId = Number(reader, idSize);
                    int associated = reader.ReadByte();
                    for (int j = 0; j < associated && reader.BaseStream.Position <= assoc.End - propertySize; j++)
                        if (alpha.Contains(Number(reader, propertySize) & propertyMask)) result.Add(itemId);
                }
            }
            return result;
        }

        public static uint Find(string path, uint primary, CancellationToken token)
        {
            // Zero is not a valid item ID and doubles as the not-found result.
            if (primary == 0) return 0;
            using (var stream = File.OpenRead(path))
            using (var reader = new BinaryReader(stream))
            {
                // Only the first meta box is examined, since the loop returns inside it.
                foreach (Box meta in Children(reader, 0, stream.Length))
                {
                    token.ThrowIfCancellationRequested();
                    if (meta.Type != "meta") continue;
                    Box[] boxes = Children(reader, meta.Data + 4, meta.End).ToArray();
                    Box properties = boxes.FirstOrDefault(b => b.Type == "iprp"), references = boxes.FirstOrDefault(b => b.Type == "iref");
                    // A missing iprp yields a default box with End 0; iref must hold at least its
                    // 4-byte header.
                    if (properties.End == 0 || references.End - references.Data < 4) return 0;
                    HashSet<uint> alphaItems = AlphaItems(reader, properties, token);
                    return alphaItems.Count == 0 ? 0 : AlphaReference(reader, references, primary, alphaItems, token);
                }
            }
            return 0;
        }
    }
}
