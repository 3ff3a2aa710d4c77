// Small working replacement of the MountUp (MountUpRestored) mod: the component that gives a creature its saddle.
using System;
using System.Collections;
using System.Reflection;
using MountUp.Solver;
using UnityEngine;

namespace MountUp
{
    public class Mountable : MonoBehaviour
    {
        public bool canfly;
        /// <summary>Where the rider sits; it becomes the saddle's attach point.</summary>
        public GameObject mountPoint;
        /// <summary>The saddle model (holds the Sadle component).</summary>
        public GameObject saddle;

        const BindingFlags All = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        void Awake()
        {
            bool built = Build();
            ZNetView view = GetComponent<ZNetView>();
            // Added to a live creature: its Tameable woke without a saddle, so wire the saddle RPCs here.
            if (built && view && view.IsValid()) BindSaddle(view);
        }

        public float getFlyStaminaDrain()
        {
            Mount mount = Declaration();
            return mount != null && mount.flyingStamina > 0f ? mount.flyingStamina : 0f;
        }

        /// <summary>Puts saddle and rider point back where the declaration places them.</summary>
        public void ResetMountPoint()
        {
            Mount mount = Declaration();
            if (mount == null || !mountPoint) return;
            Transform bone = Placement.Bone(Visual(), mount.mountPath);
            Placement.Place(bone, mountPoint.transform, saddle ? saddle.transform : null, mount, Setup.rotationAdjust, Setup.Adjustment);
            Tameable tame = GetComponent<Tameable>();
            if (tame && tame.m_saddle)
            {
                tame.m_saddle.m_attachPoint = mountPoint.transform;
                tame.m_saddle.m_maxStamina = mount.stamina;
            }
        }

        internal Mount Declaration() =>
            Setup.customMounts.TryGetValue(Utils.GetPrefabName(gameObject), out Mount mount) ? mount : null;

        Transform Visual()
        {
            Transform visual = transform.Find("Visual");
            return visual ? visual : transform;
        }

        /// <summary>Gives the Tameable a saddle built from the declaration. Returns true when a new
        /// saddle was made; a creature that already has one keeps it.</summary>
        internal bool Build()
        {
            Tameable tame = GetComponent<Tameable>();
            Mount mount = Declaration();
            if (!tame || mount == null) return false;
            canfly = mount.flyingStamina >= 0f;
            bool made = false;
            if (tame.m_saddle)
            {
                if (!saddle) saddle = tame.m_saddle.gameObject;
                if (!mountPoint && tame.m_saddle.m_attachPoint) mountPoint = tame.m_saddle.m_attachPoint.gameObject;
            }
            else
            {
                GameObject template = Setup.SaddleModel(mount);
                if (!template) return false;
                Transform bone = Placement.Bone(Visual(), mount.mountPath);
                saddle = Instantiate(template, bone, false);
                saddle.name = "MountUp_Saddle";
                mountPoint = new GameObject("MountUp_MountPoint");
                mountPoint.transform.SetParent(bone, false);
                Sadle sadle = saddle.GetComponent<Sadle>();
                if (!sadle) sadle = saddle.AddComponent<Sadle>();
                sadle.m_attachPoint = mountPoint.transform;
                if ((mount.customSaddle ?? "").StartsWith("attach_", StringComparison.Ordinal)) sadle.m_attachAnimation = mount.customSaddle;
                tame.m_saddle = sadle;
                made = true;
            }
            if (!tame.m_saddleItem) tame.m_saddleItem = Setup.SaddleItem(mount);
            if (tame.m_saddleItem && tame.m_saddle) tame.m_saddle.m_hoverText = tame.m_saddleItem.m_itemData.m_shared.m_name;
            ResetMountPoint();
            return made;
        }

        /// <summary>Removes what Build made.</summary>
        internal void Strip()
        {
            Tameable tame = GetComponent<Tameable>();
            if (tame && saddle && tame.m_saddle && tame.m_saddle.gameObject == saddle)
            {
                tame.m_saddle = null;
                tame.m_saddleItem = null;
            }
            if (saddle && saddle.name == "MountUp_Saddle") DestroyImmediate(saddle);
            if (mountPoint && mountPoint.name == "MountUp_MountPoint") DestroyImmediate(mountPoint);
            DestroyImmediate(this);
        }

        void BindSaddle(ZNetView view)
        {
            Tameable tame = GetComponent<Tameable>();
            if (!tame || !tame.m_saddle) return;
            var handlers = typeof(ZNetView).GetField("m_functions", All)?.GetValue(view) as IDictionary;
            MethodInfo add = typeof(Tameable).GetMethod("RPC_AddSaddle", All);
            MethodInfo set = typeof(Tameable).GetMethod("RPC_SetSaddle", All);
            if (handlers != null && add != null && !handlers.Contains("AddSaddle".GetStableHashCode()))
                view.Register("AddSaddle", (Action<long>)Delegate.CreateDelegate(typeof(Action<long>), tame, add));
            if (handlers != null && set != null && !handlers.Contains("SetSaddle".GetStableHashCode()))
                view.Register<bool>("SetSaddle", (Action<long, bool>)Delegate.CreateDelegate(typeof(Action<long, bool>), tame, set));
            tame.m_saddle.gameObject.SetActive(view.GetZDO().GetBool(ZDOVars.s_haveSaddleHash, false));
        }
    }
}
