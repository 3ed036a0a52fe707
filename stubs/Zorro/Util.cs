// Stand-in for Zorro.Core's vector helper used by the plug-in.
using UnityEngine;

namespace Zorro.Core
{
    public static class Util
    {
        public static Vector3 ZeroY(Vector3 v) => new Vector3(v.x, 0f, v.z);
    }
}
