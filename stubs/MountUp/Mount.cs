// Small working replacement of the MountUp (MountUpRestored) mod: one mount declaration.
using UnityEngine;

namespace MountUp
{
    public class Mount
    {
        public string PrefabName { get; set; } = "";
        /// <summary>Bone under the creature's Visual that carries saddle and rider; empty picks a spine bone.</summary>
        public string mountPath { get; set; } = "";
        /// <summary>Rider point in bone space, before the global adjustment.</summary>
        public Vector3 mountPoint { get; set; } = new Vector3(0f, 0.01f, 0f);
        public float stamina { get; set; } = 120f;
        /// <summary>Stamina per second while flying; negative means the mount cannot fly.</summary>
        public float flyingStamina { get; set; } = -1f;
        public int saddleTier { get; set; } = 5;
        /// <summary>Saddle item prefab, or "attach_..." for a rider animation, or a tier number.</summary>
        public string customSaddle { get; set; } = "";
        public string customAttackOrder { get; set; } = "";
        public Vector3 saddlePos { get; set; } = new Vector3(0f, 0.01f, 0f);
        public Vector3 saddleScale { get; set; } = Vector3.one;
        public Vector3 saddleRotation { get; set; } = Vector3.zero;
    }
}
