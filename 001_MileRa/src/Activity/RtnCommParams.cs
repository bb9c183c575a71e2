using DorvoRia;
using MileRa.DataModel;
using galvovik;

using IDB;
namespace MileRa.Activity
{
    public class RtnEmpty : IRoutine { }
    public class RtnHandShake : RtnGenSendRecv { }
}
