// Stand-in for UnityEngine (Unity can't be had here): Component, Behaviour, MonoBehaviour and the engine's plain-data components.
using System;
using System.Runtime.ExceptionServices;
using System.Reflection;

namespace UnityEngine
{
    public class Component : Object
    {
        [ThreadStatic] private static GameObject _making;
        [NonSerialized] internal GameObject go;

        public Component()
        {
            go = _making;
        }

        // Made for a GameObject: the constructor (and field initialisers) run with gameObject already set.
        internal static Component Make(Type type, GameObject owner)
        {
            var before = _making;
            _making = owner;
            try
            {
                return (Component)Activator.CreateInstance(type, true);
            }
            catch (TargetInvocationException e)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
            finally
            {
                _making = before;
            }
        }

        public GameObject gameObject => go;
        public Transform transform => go.transform;

        public T GetComponent<T>() => go.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => go.GetComponentInParent<T>(includeInactive);

        internal override void Demolish()
        {
            if (this is Transform) return;
            if (this is MonoBehaviour b && b.awoken) Engine.Send(this, "OnDestroy");
            go?.comps.Remove(this);
            Kill();
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// A plain flag in this stub: Unity also calls OnEnable and OnDisable when it changes,
        /// which nothing here does.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool awoken, started;

        public MonoBehaviour()
        {
            Engine.Behaviours[GetInstanceID()] = this;
        }

        internal void Wake()
        {
            if (awoken || dead) return;
            awoken = true;
            Engine.Send(this, "Awake");
        }
    }

    public sealed class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;

        public static Camera main
        {
            get
            {
                foreach (var o in Live.Values)
                {
                    if (o is Camera c && c.enabled && c.gameObject.activeInHierarchy && c.gameObject.tag == "MainCamera") return c;
                }

                return null;
            }
        }
    }

    public enum HumanBodyBones
    {
        Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, Neck, Head,
        LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand, RightHand,
        LeftToes, RightToes, LeftEye, RightEye, Jaw,
        LeftThumbProximal, LeftThumbIntermediate, LeftThumbDistal, LeftIndexProximal, LeftIndexIntermediate, LeftIndexDistal,
        LeftMiddleProximal, LeftMiddleIntermediate, LeftMiddleDistal, LeftRingProximal, LeftRingIntermediate, LeftRingDistal,
        LeftLittleProximal, LeftLittleIntermediate, LeftLittleDistal,
        RightThumbProximal, RightThumbIntermediate, RightThumbDistal, RightIndexProximal, RightIndexIntermediate, RightIndexDistal,
        RightMiddleProximal, RightMiddleIntermediate, RightMiddleDistal, RightRingProximal, RightRingIntermediate, RightRingDistal,
        RightLittleProximal, RightLittleIntermediate, RightLittleDistal,
        UpperChest, LastBone
    }

    public enum AvatarIKGoal { LeftFoot, RightFoot, LeftHand, RightHand }

    public enum AvatarIKHint { LeftKnee, RightKnee, LeftElbow, RightElbow }

    // Keeps the bone map and the IK goals, hints and weights that are set; it solves no IK.
    public sealed class Animator : Behaviour
    {
        private Transform[] _bones = new Transform[(int)HumanBodyBones.LastBone];
        private Vector3[] _ikPosition = new Vector3[4], _hintPosition = new Vector3[4];
        private float[] _ikPositionWeight = new float[4], _ikRotationWeight = new float[4], _hintWeight = new float[4];
        public float lookAtWeight;

        public Transform GetBoneTransform(HumanBodyBones humanBoneId) => _bones[(int)humanBoneId];

        private Quaternion[] _pose = new Quaternion[(int)HumanBodyBones.LastBone];

        // host: a bone of the skeleton; its rotation now is the pose the animation plays every frame.
        public void SetBoneTransform(HumanBodyBones humanBoneId, Transform bone)
        {
            _bones[(int)humanBoneId] = bone;
            _pose[(int)humanBoneId] = bone.localRotation;
        }

        // The animation pass: each bone back in its pose, before the IK pass may turn it.
        internal void Animate()
        {
            for (var i = 0; i < _bones.Length; i++)
            {
                if (_bones[i] != null) _bones[i].localRotation = _pose[i];
            }
        }

        public void SetBoneLocalRotation(HumanBodyBones humanBoneId, Quaternion rotation)
        {
            var bone = _bones[(int)humanBoneId];
            if (bone != null) bone.localRotation = rotation;
        }

        public void SetIKPosition(AvatarIKGoal goal, Vector3 goalPosition) => _ikPosition[(int)goal] = goalPosition;
        public Vector3 GetIKPosition(AvatarIKGoal goal) => _ikPosition[(int)goal];
        public void SetIKPositionWeight(AvatarIKGoal goal, float value) => _ikPositionWeight[(int)goal] = value;
        public float GetIKPositionWeight(AvatarIKGoal goal) => _ikPositionWeight[(int)goal];
        public void SetIKRotationWeight(AvatarIKGoal goal, float value) => _ikRotationWeight[(int)goal] = value;
        public void SetIKHintPosition(AvatarIKHint hint, Vector3 hintPosition) => _hintPosition[(int)hint] = hintPosition;
        public Vector3 GetIKHintPosition(AvatarIKHint hint) => _hintPosition[(int)hint];
        public void SetIKHintPositionWeight(AvatarIKHint hint, float value) => _hintWeight[(int)hint] = value;
        public float GetIKHintPositionWeight(AvatarIKHint hint) => _hintWeight[(int)hint];

        /// <summary>
        /// Only weight is kept; bodyWeight, headWeight, eyesWeight and clampWeight are ignored,
        /// while Unity applies them to the look-at.
        /// </summary>
        public void SetLookAtWeight(float weight, float bodyWeight = 0f, float headWeight = 1f, float eyesWeight = 0f, float clampWeight = 0.5f) =>
            lookAtWeight = weight;
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
    }

    public sealed class CapsuleCollider : Collider
    {
    }

    public sealed class SphereCollider : Collider
    {
    }

    public sealed class MeshCollider : Collider
    {
    }

    public class Renderer : Component
    {
        private Material[] _materials = new Material[0];

        public bool enabled { get; set; } = true;

        public Material sharedMaterial
        {
            get => _materials.Length > 0 ? _materials[0] : null;
            set
            {
                if (_materials.Length == 0) _materials = new Material[1];
                _materials[0] = value;
            }
        }
    }

    public sealed class MeshRenderer : Renderer
    {
    }

    public sealed class SkinnedMeshRenderer : Renderer
    {
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public sealed class Mesh : Object
    {
    }

    public sealed class LODGroup : Component
    {
    }
}
