/*
 * Declares the versioned store of VepaInfo records; Open must run before the other calls.
 */
using Vepa.Shared;

namespace Vepa.Server.Database
{
    interface IDatabase
    {
        void Open();
        void createVepaInfo(VepaInfo vepa);
        VepaInfo getVepaInfo(int version);
        VepaInfo[] getAllVepaInfos();
        VepaInfo getLatestVepaInfo();
    }
}
