// Stand-in for the maker's other mod (TALTATO_LocationIntro): the zone triggers whose home zone the plug-in reads.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace TALTATO.LocationIntro
{
    public enum ZoneKind
    {
        Home,
        HomeExt
    }

    /// <summary>A zone around a map pin; it knows whether the local player stands in it.</summary>
    public class ZoneTrigger : MonoBehaviour
    {
        public ZoneKind Kind;
        public Minimap.PinData Pin;
        public float Radius;

        private static readonly List<ZoneTrigger> s_inside = new List<ZoneTrigger>();

        /// <summary>The trigger of that kind the player is in, or null.</summary>
        public static ZoneTrigger Inside(ZoneKind kind)
        {
            foreach (ZoneTrigger t in s_inside)
            {
                if (t != null && t.Kind == kind)
                {
                    return t;
                }
            }
            return null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnTriggerEnter(Collider other)
        {
            if (IsLocalPlayer(other) && !s_inside.Contains(this))
            {
                s_inside.Add(this);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnTriggerExit(Collider other)
        {
            if (IsLocalPlayer(other))
            {
                s_inside.Remove(this);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnDisable()
        {
            s_inside.Remove(this);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ResetAll()
        {
            s_inside.Clear();
        }

        private static bool IsLocalPlayer(Collider other)
        {
            Player p = Player.m_localPlayer;
            return other != null && p != null && other.transform.IsChildOf(p.transform);
        }
    }
}
