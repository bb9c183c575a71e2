/*
 * Turns a routine name from a database entry into a new IRoutine of that class in MileRa.Activity
 * and fills its RoutineParam from a comm param or an identifier entry, building the Service to
 * send for the ECU's variant. Both entry overloads resolve the class through Get(string), so an
 * unknown name fails the same way for either.
 */
using System;
using DorvoRia;
using MileRa.DataModel;

namespace MileRa.Activity
{
    /// <summary>
    /// Creates the routine a database entry names; it never gives null: a missing comm param
    /// gives RtnEmpty.
    /// </summary>
    public static class RoutineFactory
    {
        public static IRoutine Get(string name)
        {
            // A blank name falls back to RtnGetVal.
            Type t = string.IsNullOrWhiteSpace(name) ? typeof(RtnGetVal) : Type.GetType("MileRa.Activity." + name.Trim());
            // An absent type, a type that is not an IRoutine or one without a parameterless
            // constructor raises InvalidDataEntryException here, so CreateInstance below cannot
            // fail for those reasons.
            if (t == null || !typeof(IRoutine).IsAssignableFrom(t) || t.GetConstructor(Type.EmptyTypes) == null)
                throw new InvalidDataEntryException("Routine: " + name + " not available");
            return (IRoutine)Activator.CreateInstance(t);
        }

        public static IRoutine Get(ECU ecu, cCommParam c)
        {
            if (c == null) return new RtnEmpty();
            var r = Get(c.Routine);
            r.Param = new RoutineParam
            {
                FF = ecu.FF,
                Param = c.RoutineParam,
                Service = Service.Get(ecu.GetECU(), c.Service, c.RequestParam),
            };
            return r;
        }

        public static IRoutine Get(ECU ecu, cIdent id)
        {
            var r = Get(id.Routine);
            r.Param = new RoutineParam
            {
                FF = ecu.FF,
                Param = id.RoutineParam,
                RespByteConfig = new ByteConfig(id.RespByteConfig),
                Service = Service.Get(ecu.GetECU(), id.ServiceName, id.RequestParam),
            };
            return r;
        }
    }
}
