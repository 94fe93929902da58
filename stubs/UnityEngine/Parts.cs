// Stand-in for the Unity engine's parts that the plug-in and the monster stand-ins touch: logging,
// colliders, the character controller, animator, audio, skinned mesh renderer (UnityEngine), the
// navigation agent (UnityEngine.AI) and the look-at constraint (UnityEngine.Animations). What would
// show on screen (a mesh shown or hidden, an animation, a sound) is printed as one line instead.
using System;

namespace UnityEngine
{
    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);

        public static void LogException(Exception exception) => Console.WriteLine($"[Exception] {exception.GetType().Name}: {exception.Message}");
    }

    public class Collider : Component
    {
    }

    public class CharacterController : Collider
    {
        public Vector3 velocity { get; private set; }

        public void Move(Vector3 motion)
        {
            transform.position += motion;
            velocity = Time.deltaTime > 0f ? motion / Time.deltaTime : Vector3.zero;
        }
    }

    public class Animator : Behaviour
    {
        private readonly System.Collections.Generic.Dictionary<string, bool> _bools = new System.Collections.Generic.Dictionary<string, bool>();

        public bool GetBool(string name) => _bools.TryGetValue(name, out var value) && value;

        public void SetBool(string name, bool value)
        {
            if (GetBool(name) != value)
            {
                Debug.Log($"[screen] {this.name}: {name} animation {(value ? "on" : "off")}");
            }

            _bools[name] = value;
        }

        public void SetTrigger(string name) => Debug.Log($"[screen] {this.name}: plays the {name} animation");
    }

    public class AudioClip : Object
    {
        public AudioClip(string name)
        {
            this.name = name;
        }
    }

    public class AudioSource : Behaviour
    {
        public void PlayOneShot(AudioClip clip) => Debug.Log($"[screen] {name}: plays sound {clip?.name}");
    }

    public class SkinnedMeshRenderer : Component
    {
        private bool _enabled = true;

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled != value)
                {
                    Debug.Log($"[screen] {name}: mesh {(value ? "shown" : "hidden")}");
                }

                _enabled = value;
            }
        }
    }
}

namespace UnityEngine.AI
{
    /// <summary>
    /// Walks a straight line to its destination at its speed (no NavMesh here: every enabled agent
    /// counts as on one), turning to face where it goes.
    /// </summary>
    public class NavMeshAgent : Behaviour
    {
        private bool _hasDestination;

        public float speed { get; set; } = 3.5f;

        public float angularSpeed { get; set; } = 120f;

        public bool isStopped { get; set; }

        public bool updatePosition { get; set; } = true;

        public bool isOnNavMesh => enabled;

        public Vector3 destination { get; private set; }

        public bool SetDestination(Vector3 target)
        {
            destination = target;
            _hasDestination = true;
            return true;
        }

        public bool Warp(Vector3 newPosition)
        {
            transform.position = newPosition;
            _hasDestination = false;
            return true;
        }

        internal void Tick()
        {
            if (!_hasDestination || isStopped || !updatePosition)
            {
                return;
            }

            var from = transform.position;
            transform.position = Vector3.MoveTowards(from, destination, speed * Time.deltaTime);
            var step = transform.position - from;
            if (step.sqrMagnitude > 1e-8f)
            {
                transform.eulerAngles = new Vector3(0f, Mathf.Atan2(step.x, step.z) * Mathf.Rad2Deg, 0f);
            }
        }
    }
}

namespace UnityEngine.Animations
{
    public class LookAtConstraint : Behaviour
    {
    }
}
