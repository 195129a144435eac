/*
 * Serializable run results; Success, Failed and NotStarted alias OK (1), Error (0) and
 * NeverExecuted (99).
 */
using System;

namespace Dorletia.OnedriveModule
{
    [Serializable()]
    public enum ResultValue
    {
        Error,
        OK,
        SomeWarnings,
        Running,
        Aborted,
        NeverExecuted=99,
        Success = OK,
        Failed = Error,
        NotStarted = NeverExecuted
    }
}
