/*
 * Two routine types without members: a no-op IRoutine and a handshake routine inheriting
 * RtnGenSendRecv.
 */
using DorvoRia;
using MileRa.DataModel;
using galvovik;

namespace MileRa.Activity
{
    public class RtnEmpty : IRoutine { }
    public class RtnHandShake : RtnGenSendRecv { }
}
