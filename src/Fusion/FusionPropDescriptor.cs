using BonelabCinematicCamera.Core;
using UnityEngine;

namespace BonelabCinematicCamera.Fusion
{
    /// <summary>Describes the same object seen by local searches and Fusion lists.</summary>
    public sealed class FusionPropDescriptor
    {
        /// <summary>Fusion's pool ID.</summary>
        public ushort EntityId { get; }
        public FusionPropKind Kind { get; }
        public string CreatorName { get; }

        /// <summary>May be null until the local scene or pool cache catches up.</summary>
        public UnityEngine.GameObject? Root { get; internal set; }

        /// <summary>
        /// The root may be null; the creator name is normalised here.
        /// </summary>
        internal FusionPropDescriptor(
            ushort entityId, FusionPropKind kind, string creatorName, GameObject? root)
        {
            EntityId = entityId;
            Kind = kind;
            // Cleaned so labels and ToString never show a blank or overlong name.
            CreatorName = FusionDisplayNames.CleanUsername(creatorName);
            Root = root;
        }

        public override string ToString()
            => $"{Kind} entity={EntityId} creator='{CreatorName}' root={Root != null}";
    }
}
