// Stand-in of the Unity engine (UnityEngine, Animation module): AnimationClip with transform curves
// (SampleAnimation poses the bones named by the curve paths), AnimationCurve, AnimationEvent, Animator (declared
// parameters, one playing state per layer advanced each frame between Update and LateUpdate, clip events
// sent to the object), Avatar (human bone map for GetBoneTransform), RuntimeAnimatorController.
// Stand-in extension: RuntimeAnimatorController has a public constructor and settable animationClips/parameters,
// because there is no asset pipeline to author controllers.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum WrapMode { Once = 1, Loop = 2, PingPong = 4, Default = 0, ClampForever = 8, Clamp = 1 }

    /// <summary>
    /// Unlike Unity's Keyframe, this one has public fields, no constructor and no weight members.
    /// </summary>
    public struct Keyframe
    {
        public float time, value, inTangent, outTangent;
    }

    /// <summary>
    /// Nothing adds keys here: Unity's AddKey, keys setter and Keyframe[] constructor are absent,
    /// so length stays 0 and Evaluate returns 0.
    /// </summary>
    public class AnimationCurve
    {
        List<Keyframe> m_Keys = new();
        public AnimationCurve() { }
        public int length => m_Keys.Count;
        public Keyframe this[int index] => m_Keys[index];
        /// <summary>
        /// Outside the keys this always clamps to the end values, where Unity would follow
        /// preWrapMode and postWrapMode, which this stub lacks.
        /// </summary>
        public float Evaluate(float time)
        {
            if (m_Keys.Count == 0) return 0f;
            if (time <= m_Keys[0].time) return m_Keys[0].value;
            if (time >= m_Keys[^1].time) return m_Keys[^1].value;
            for (int i = 0; i < m_Keys.Count - 1; i++)
            {
                Keyframe a = m_Keys[i], b = m_Keys[i + 1];
                if (time > b.time) continue;
                float dt = b.time - a.time;
                if (dt <= 0f) return b.value;
                float t = (time - a.time) / dt, t2 = t * t, t3 = t2 * t;
                float h00 = 2 * t3 - 3 * t2 + 1, h10 = t3 - 2 * t2 + t, h01 = -2 * t3 + 3 * t2, h11 = t3 - t2;
                return h00 * a.value + h10 * dt * a.outTangent + h01 * b.value + h11 * dt * b.inTangent;
            }
            return m_Keys[^1].value;
        }
    }

    public sealed class AnimationEvent
    {
        public float time { get; set; }
        public string functionName { get; set; } = "";
        public string stringParameter { get; set; } = "";
        public float floatParameter { get; set; }
        public int intParameter { get; set; }
        public Object objectReferenceParameter { get; set; }
    }

    public sealed class AnimationClip : Motion
    {
        internal readonly List<(string path, Type type, string property, AnimationCurve curve)> m_Curves = new();
        AnimationEvent[] m_Events = Array.Empty<AnimationEvent>();
        public AnimationClip() { }
        public WrapMode wrapMode { get; set; }
        public bool isLooping => wrapMode == WrapMode.Loop || m_Loop;
        internal bool m_Loop = true;
        public float length => m_Curves.Count == 0 ? 0f : m_Curves.Max(c => c.curve.length > 0 ? c.curve[c.curve.length - 1].time : 0f);
        public AnimationEvent[] events { get => (AnimationEvent[])m_Events.Clone(); set => m_Events = (value ?? Array.Empty<AnimationEvent>()).OrderBy(e => e.time).ToArray(); }

        /// <summary>
        /// Only Transform curves are applied, while Unity's SampleAnimation also sets the animated
        /// properties of other components.
        /// </summary>
        public void SampleAnimation(GameObject go, float time)
        {
            if (go == null) return;
            var groups = m_Curves.Where(c => c.type == null || typeof(Transform).IsAssignableFrom(c.type)).GroupBy(c => c.path);
            foreach (var g in groups)
            {
                Transform t = string.IsNullOrEmpty(g.Key) ? go.transform : go.transform.Find(g.Key);
                if (t == null) continue;
                Vector3 p = t.localPosition, s = t.localScale, e = t.localEulerAngles;
                Quaternion q = t.localRotation;
                bool pos = false, rot = false, eul = false, scl = false;
                foreach (var c in g)
                {
                    string prop = c.property.Replace("m_", "").Replace("Local", "local");
                    float v = c.curve.Evaluate(time);
                    int axis = prop.EndsWith(".x") ? 0 : prop.EndsWith(".y") ? 1 : prop.EndsWith(".z") ? 2 : prop.EndsWith(".w") ? 3 : -1;
                    if (axis < 0) continue;
                    if (prop.StartsWith("localPosition")) { p[axis] = v; pos = true; }
                    else if (prop.StartsWith("localRotation")) { q[axis] = v; rot = true; }
                    else if (prop.StartsWith("localEuler")) { if (axis < 3) { e[axis] = v; eul = true; } }
                    else if (prop.StartsWith("localScale")) { if (axis < 3) { s[axis] = v; scl = true; } }
                }
                if (pos) t.localPosition = p;
                if (rot) t.localRotation = Quaternion.Normalize(q);
                else if (eul) t.localEulerAngles = e;
                if (scl) t.localScale = s;
            }
        }
    }

    public class Motion : Object { }

    public class RuntimeAnimatorController : Object
    {
        AnimationClip[] m_Clips = Array.Empty<AnimationClip>();
        AnimatorControllerParameter[] m_Parameters = Array.Empty<AnimatorControllerParameter>();
        public RuntimeAnimatorController() { }
        public AnimationClip[] animationClips { get => (AnimationClip[])m_Clips.Clone(); set => m_Clips = (value ?? Array.Empty<AnimationClip>()).ToArray(); }
        /// <summary>Stand-in extension: the parameters an Animator using this controller declares.</summary>
        public AnimatorControllerParameter[] parameters { get => m_Parameters.Select(p => p.Copy()).ToArray(); set => m_Parameters = (value ?? Array.Empty<AnimatorControllerParameter>()).Select(p => p.Copy()).ToArray(); }
        /// <summary>Stand-in extension: tags of states by clip name (for AnimatorStateInfo.IsTag).</summary>
        public Dictionary<string, string> stateTags { get; set; } = new();
    }

    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }
    public class AnimatorControllerParameter
    {
        public string name { get; set; } = "";
        public AnimatorControllerParameterType type { get; set; }
        public float defaultFloat { get; set; }
        public int defaultInt { get; set; }
        public bool defaultBool { get; set; }
        internal AnimatorControllerParameter Copy() => (AnimatorControllerParameter)MemberwiseClone();
        public override bool Equals(object o) => o is AnimatorControllerParameter p && p.name == name && p.type == type;
        public override int GetHashCode() => name.GetHashCode();
    }

    /// <summary>
    /// Only the tag is kept, while Unity's version also gives normalizedTime, length, IsName and
    /// the name hashes.
    /// </summary>
    public struct AnimatorStateInfo
    {
        internal int m_Tag;
        public bool IsTag(string tag) => Animator.StringToHash(tag) == m_Tag;
        public int tagHash => m_Tag;
    }

    public struct AnimatorClipInfo
    {
        internal AnimationClip m_Clip;
        internal float m_Weight;
        public AnimationClip clip => m_Clip;
        public float weight => m_Weight;
    }

    /// <summary>
    /// Unity's finger bones, values 24 to 53, are left out, so UpperChest and LastBone keep Unity's
    /// numbers.
    /// </summary>
    public enum HumanBodyBones
    {
        Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, Neck, Head,
        LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand, RightHand,
        LeftToes, RightToes, LeftEye, RightEye, Jaw, UpperChest = 54, LastBone = 55
    }

    public class Avatar : Object
    {
        internal readonly Dictionary<HumanBodyBones, string> m_Human = new();
        internal Avatar() { }
    }

    public class Animator : Behaviour
    {
        RuntimeAnimatorController m_Controller;
        readonly Dictionary<string, object> m_Values = new();
        AnimatorControllerParameter[] m_Params = Array.Empty<AnimatorControllerParameter>();
        AnimationClip m_State;
        float m_StateTime;

        public static int StringToHash(string name)
        {
            unchecked
            {
                uint h = 0xFFFFFFFF;
                foreach (char c in name ?? "") { h ^= c; for (int k = 0; k < 8; k++) h = (h & 1) != 0 ? (h >> 1) ^ 0xEDB88320u : h >> 1; }
                return (int)~h;
            }
        }

        public RuntimeAnimatorController runtimeAnimatorController
        {
            get => m_Controller;
            set { m_Controller = value; Rebind(); }
        }
        public Avatar avatar { get; set; }
        public float speed { get; set; } = 1f;
        public bool fireEvents { get; set; } = true;
        /// <summary>
        /// Unity counts the controller's layers, but here any controller gives exactly one.
        /// </summary>
        public int layerCount => m_Controller != null ? 1 : 0;
        public AnimatorControllerParameter[] parameters => m_Params.Select(p => p.Copy()).ToArray();

        public void Rebind()
        {
            m_Params = m_Controller?.parameters ?? Array.Empty<AnimatorControllerParameter>();
            m_Values.Clear();
            foreach (var p in m_Params)
                m_Values[p.name] = p.type switch
                {
                    AnimatorControllerParameterType.Float => p.defaultFloat,
                    AnimatorControllerParameterType.Int => p.defaultInt,
                    _ => (object)p.defaultBool
                };
            var clips = m_Controller?.animationClips ?? Array.Empty<AnimationClip>();
            // Unity starts at the controller's default state, but this picks the first clip whose
            // name contains "idle", else the first clip.
            m_State = clips.FirstOrDefault(c => c && c.name.IndexOf("idle", StringComparison.OrdinalIgnoreCase) >= 0) ?? clips.FirstOrDefault();
            m_StateTime = 0f;
        }

        bool Has(string name, AnimatorControllerParameterType type)
        {
            var p = m_Params.FirstOrDefault(x => x.name == name);
            if (p != null && (p.type == type || (type == AnimatorControllerParameterType.Bool && p.type == AnimatorControllerParameterType.Trigger))) return true;
            if (m_Controller != null) Debug.LogWarning($"Parameter '{name}' does not exist.");
            return false;
        }
        T Get<T>(string name, AnimatorControllerParameterType type) => name != null && Has(name, type) && m_Values.TryGetValue(name, out object v) && v is T t ? t : default;
        void Set(string name, AnimatorControllerParameterType type, object value) { if (name != null && Has(name, type)) m_Values[name] = value; }

        public bool GetBool(string name) => Get<bool>(name, AnimatorControllerParameterType.Bool);
        public void SetBool(string name, bool value) => Set(name, AnimatorControllerParameterType.Bool, value);
        public void SetFloat(string name, float value) => Set(name, AnimatorControllerParameterType.Float, value);
        public int GetInteger(string name) => Get<int>(name, AnimatorControllerParameterType.Int);
        public void SetInteger(string name, int value) => Set(name, AnimatorControllerParameterType.Int, value);
        public void SetTrigger(string name) => Set(name, AnimatorControllerParameterType.Trigger, true);

        AnimatorStateInfo StateInfo()
        {
            if (m_State == null) return default;
            string tag = m_Controller != null && m_Controller.stateTags.TryGetValue(m_State.name, out string tg) ? tg : "";
            return new AnimatorStateInfo { m_Tag = StringToHash(tag) };
        }
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => layerIndex == 0 ? StateInfo() : default;
        public AnimatorClipInfo[] GetCurrentAnimatorClipInfo(int layerIndex) =>
            layerIndex == 0 && m_State != null ? new[] { new AnimatorClipInfo { m_Clip = m_State, m_Weight = 1f } } : Array.Empty<AnimatorClipInfo>();

        public void Play(string stateName) => Play(stateName, -1, float.NegativeInfinity);
        public void Play(string stateName, int layer, float normalizedTime) => Play(StringToHash(stateName), layer, normalizedTime);
        /// <summary>
        /// The layer argument is ignored, and a state is matched by its clip's name, bare or after
        /// "Base Layer.", not through a state machine.
        /// </summary>
        public void Play(int stateNameHash, int layer = -1, float normalizedTime = float.NegativeInfinity)
        {
            AnimationClip c = m_Controller?.animationClips.FirstOrDefault(x => StringToHash(x.name) == stateNameHash || StringToHash("Base Layer." + x.name) == stateNameHash);
            if (c == null) return;
            if (!ReferenceEquals(c, m_State)) m_StateTime = 0f;
            m_State = c;
            if (!float.IsNegativeInfinity(normalizedTime)) m_StateTime = normalizedTime * c.length;
        }

        public Transform GetBoneTransform(HumanBodyBones humanBoneId)
        {
            if (avatar == null || !avatar.m_Human.TryGetValue(humanBoneId, out string bone)) return null;
            return gameObject.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == bone);
        }

        /// <summary>Advances the playing state by deltaTime, poses the skeleton and fires crossed clip events.</summary>
        public void Update(float deltaTime)
        {
            if (m_State == null) return;
            float len = m_State.length;
            float before = m_StateTime;
            m_StateTime += deltaTime * speed;
            if (len > 0f)
            {
                if (fireEvents && gameObject != null)
                    foreach (AnimationEvent e in m_State.events)
                    {
                        float et = e.time;
                        float b = before % len, a = b + (m_StateTime - before);
                        bool crossed = (et > b && et <= a) || (a > len && et + len > b && et + len <= a);
                        if (!crossed) continue;
                        // Unity chooses the argument by the receiver's parameter type. This passes
                        // the first set field (object, string, non-zero int, non-zero float) and,
                        // if that send fails, the AnimationEvent itself.
                        object arg = e.objectReferenceParameter != null ? e.objectReferenceParameter
                            : !string.IsNullOrEmpty(e.stringParameter) ? e.stringParameter
                            : e.intParameter != 0 ? e.intParameter : e.floatParameter != 0f ? e.floatParameter : (object)e;
                        foreach (MonoBehaviour mb in gameObject.GetComponents<MonoBehaviour>())
                            if (mb.isActiveAndEnabled && !EngineLoop.SendMessage(mb, e.functionName, arg))
                                EngineLoop.SendMessage(mb, e.functionName, e);
                    }
                m_State.SampleAnimation(gameObject, m_State.isLooping ? m_StateTime % len : Math.Min(m_StateTime, len));
            }
            // Unity keeps a trigger set until a transition consumes it or it is reset, but here
            // every trigger clears after each Update.
            foreach (var p in m_Params.Where(p => p.type == AnimatorControllerParameterType.Trigger)) m_Values[p.name] = false;
        }

        internal static void UpdateAll(float dt)
        {
            foreach (Object o in Object.FindImpl(typeof(Animator), false))
            {
                var a = (Animator)o;
                if (a.isActiveAndEnabled && a.m_Controller != null) a.Update(dt);
            }
        }
    }
}
