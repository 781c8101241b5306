/*
 * Builds the start-program payload for each target; the base class calls OnRequestAsync once per
 * system and the payload is written at index offset 0.
 */
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TwinCAT.Ads;
using TwinCAT.TypeSystem;

namespace TwinCAT.SystemService.Commands
{
    /// <summary>
    /// Starts a program on systems: a write to each system service's index group 500 with the lengths
    /// of path, directory and arguments (4 bytes each) and the three zero-terminated strings.
    /// </summary>
    public class StartRemoteProcessCommand : SystemServiceTargetsCommand
    {
        private const uint StartProcessIndexGroup = 500;
        private readonly StartProcessCommandInfo _info;

        public StartRemoteProcessCommand(ICollection<AmsNetId> netIds, StartProcessCommandInfo info, SystemServiceContext context)
            : base("StartRemoteProcessCommand", netIds, context)
        {
            _info = info ?? throw new ArgumentNullException(nameof(info));
        }

        public StartProcessCommandInfo Info => _info;

        protected override async Task<ResultAds> OnRequestAsync(AdsConnection connection, CancellationToken cancel)
        {
            var encoding = StringMarshaler.DefaultEncoding;
            string[] parts = { _info.Program, _info.Directory, _info.Arguments };
            // The header is 12 bytes, and each string adds its encoded bytes plus one terminator.
            // For example, "a.exe", "" and "x" give 12 + 6 + 1 + 2 = 21.
            int size = 12;
            foreach (var part in parts)
            {
                size += encoding.GetByteCount(part) + 1;
            }
            byte[] data = new byte[size];
            int pos = 12;
            for (int i = 0; i < parts.Length; i++)
            {
                // A new array is zero-filled, so skipping one byte after each string leaves its
                // terminator in place, and the stored length counts bytes without it. In the
                // example the strings start at 12, 18 and 19, with lengths 5, 0 and 1 at offsets
                // 0, 4 and 8.
                int length = encoding.GetBytes(parts[i], 0, parts[i].Length, data, pos);
                BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(i * 4), length);
                pos += length + 1;
            }
            return await connection.WriteAsync(StartProcessIndexGroup, 0, data, cancel).ConfigureAwait(false);
        }
    }
}
