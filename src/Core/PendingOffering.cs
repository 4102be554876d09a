/*
 * Keeps one in-progress offering as a small JSON journal tied to a world and a player. Read and
 * Write both pass through Validate, which throws IOException on any mismatch instead of returning
 * a flag. Write goes through a temporary file so an existing journal is replaced only after the
 * new content is flushed.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace WorldStageDirector.Core
{
    [DataContract]
    public sealed class PendingOffering
    {
        [DataMember]
        public int Schema = 1;

        [DataMember]
        public string Id;

        [DataMember]
        public long World;

        [DataMember]
        public long Player;

        [DataMember]
        public ProgressionTier Tier;

        [DataMember]
        public string Trophy;

        [DataMember]
        public OfferingPhase Phase;

        public static PendingOffering Read(string path, long world, long player)
        {
            // A missing journal means no pending offering and is not an error.
            if (!File.Exists(path)) return null;
            using (var stream = File.OpenRead(path))
            {
                // The size is checked before deserializing, so an oversized file is never parsed.
                if (stream.Length > 4096L) throw new IOException("Offering journal exceeds 4 KiB.");

                var serializer = new DataContractJsonSerializer(typeof(PendingOffering));
                var value = (PendingOffering)serializer.ReadObject(stream);
                value.Validate(world, player);
                return value;
            }
        }

        public void Write(string path)
        {
            Validate(World, Player);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var temp = path + ".tmp";
            using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write,
                FileShare.None))
            {
                var serializer = new DataContractJsonSerializer(typeof(PendingOffering));
                serializer.WriteObject(stream, this);
                // Flush(true) pushes the bytes to disk before the temporary file is swapped in.
                stream.Flush(true);
            }

            // Replace keeps the previous journal as .bak. Move is used when no journal exists yet.
            if (File.Exists(path)) File.Replace(temp, path, path + ".bak");
            else File.Move(temp, path);
        }

        public void Validate(long world, long player)
        {
            // World 0 is rejected. The Trophy must resolve to a boss whose tier equals Tier, and
            // Phase must lie between Preparing and Done.
            if (Schema != 1 || World == 0 || World != world ||
                !PlayerIdentityRules.IsValid(Player) || Player != player ||
                !Guid.TryParseExact(Id, "N", out _) ||
                Phase < OfferingPhase.Preparing || Phase > OfferingPhase.Done ||
                !BossDefinitionRegistry.TryFromTrophy(Trophy, out var boss) ||
                boss.Tier != Tier)
            {
                throw new IOException("Invalid or mismatched offering journal; preserve it for administrator review.");
            }
        }
    }
}
