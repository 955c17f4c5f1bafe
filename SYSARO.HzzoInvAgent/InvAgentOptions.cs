/*
 * Carries the choices for one agent run as readonly fields that are set once in the constructor
 * and never change afterwards. The constructor copies its arguments as given and checks nothing;
 * InvAgent decides which combinations are valid.
 */
using System;
using System.IO;

namespace SYSARO.HzzoInvAgent
{
    internal sealed class InvAgentOptions
    {
        public readonly RunEnviron RunEnviron;

        public readonly Operation Operation;

        /// <summary>
        /// The processing limit; 0 lets no record through. The send loop counts every selected
        /// record, while the creation loops count only the records they attempt.
        /// </summary>
        public readonly ushort MaxDocCount;

        public readonly SYSARO.HzzoAgentLib.Schema? Schema;

        /// <summary>
        /// Its meaning depends on the operation: a month for capitations, an invoice number for
        /// sending, and a value passed unchanged to the recap selection. When nonblank, it
        /// overrides DateFrom and DateTo.
        /// </summary>
        public readonly string? DocNumber;

        public readonly ushort? DocYear;

        public readonly DateTime? DateFrom;

        public readonly DateTime? DateTo;

        public readonly string? FisOperatorHandle;

        public readonly string? AppCertPassword;

        public readonly DirectoryInfo? UblDir;

        public readonly DirectoryInfo? LogDir;

        public readonly bool DontValidate;


        public InvAgentOptions(
            RunEnviron runEnviron,
            Operation operation,
            ushort maxDocCount,
            SYSARO.HzzoAgentLib.Schema? schema,
            string? docNumber,
            ushort? docYear,
            DateTime? dateFrom,
            DateTime? dateTo,
            string? fisOperatorHandle,
            string? appCertPassword,
            DirectoryInfo? ublDir,
            DirectoryInfo? logDir,
            bool dontValidate)
        {
            RunEnviron = runEnviron;
            Operation = operation;
            MaxDocCount = maxDocCount;
            Schema = schema;
            DocNumber = docNumber;
            DocYear = docYear;
            DateFrom = dateFrom;
            DateTo = dateTo;
            FisOperatorHandle = fisOperatorHandle;
            AppCertPassword = appCertPassword;
            UblDir = ublDir;
            LogDir = logDir;
            DontValidate = dontValidate;
        }
    }
}
