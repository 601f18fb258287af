/*
 * Holds an identifier, an integer resolution and an access string together as one value, filled by
 * its three-argument constructor.
 */
using UnityEngine;
namespace Evvezo.MegascansAPI
{
    public struct AcquiredAssetData
    {
        public string id;
        public int resolution;
        public string exrAccess;
        public AcquiredAssetData(string id, int resolution, string exrAccess)
        {
            this.id = id;
            this.resolution = resolution;
            this.exrAccess = exrAccess;
        }
    }
}
