/*
 * Records a batch of errors by setting the global failure flags and logging each error's fields
 * line by line.
 */
using System;

using System.Text.RegularExpressions;

namespace Dorletia
{
    public static class ErrorLogIniWrite
    {

        public static void WriteError(int ErrNum, string[] Category, string[] Activity, string[] Reason, string[] TargetName, string[] TargetType, string[] InvocInfo, string[] ExecptionMess)
        {

            varglobal.IfErr = true;
            varglobal.Risultato = "PWFAIL";
            varglobal.Sflag = false;
            // The summary keeps only the first exception message, with line breaks replaced by
            // spaces, so ExecptionMess must hold at least one entry.
            varglobal.Error = Regex.Replace(ExecptionMess[0], @"\r\n?|\n", " ");
            // Every array must hold at least ErrNum entries; an ErrNum of 0 or below logs nothing.
            for (int i = 0; i < ErrNum; i++)
            {
                Utility.log("ERROR_" + i.ToString() + "_FOUND AT: " + Regex.Replace(InvocInfo[i], @"\r\n?|\n", " "));
                Utility.log("CATEGORY: " + Category[i]);
                Utility.log("ACTIVITY: " + Activity[i]);
                Utility.log("REASON: " + Reason[i]);
                Utility.log("TARGET_NAME: " + TargetName[i]);
                Utility.log("TARGET_TYPE: " + TargetType[i]);
                Utility.log("EXCEPTION_MESSAGE: " + Regex.Replace(ExecptionMess[i], @"\r\n?|\n", " "));
            }
        }

    }

}
