/*
 * Identifies zombies spawned by SmartZombieSpawner by reading their Photon instantiation data,
 * which holds a marker string and a group id; the tracking patches use it to separate these
 * zombies from others.
 */
using Photon.Pun;

namespace MivaRo.SmartZombies
{
    internal static class SmartZombieTracking
    {
        internal const string MarkerToken = "MivaRo.SmartZombies";

        /// <summary>
        /// Gives false with groupId 0 for a null zombie, no PhotonView, fewer than two data slots,
        /// a wrong marker or a non-int id.
        /// </summary>
        internal static bool TryGetGroupId(
            MushroomZombie zombie,
            out int groupId)
        {
            groupId = 0;

            if (zombie == null) return false;

            PhotonView view = zombie.GetComponent<PhotonView>();
            if (view == null) return false;

            object[] data = view.InstantiationData;
            if (data == null || data.Length < 2) return false;

            if (!(data[0] is string token) || token != MarkerToken)
                return false;

            if (!(data[1] is int value))
                return false;

            groupId = value;
            return true;
        }
    }
}
