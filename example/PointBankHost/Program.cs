// The start: does the MMS host's part for one points-bank call, and no more. It creates the plug-in, builds the
// ImplementationDataObject from a JSON request file, calls the named operation through IPointsBankImpl and prints
// the result. Usage: mono PointBankHost.exe OPERATION REQUEST.json
using System;
using System.Collections.Generic;
using System.IO;
using IxdeDex;
using MarsFramework.Entities;
using MarsFramework.Interfaces;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Obvifen.MMS.Entities.Core;
using Obvifen.MMS.Entities.Participant;
using Obvifen.MMS.Entities.Performance;
using Obvifen.MMS.Entities.PointsBank;

namespace PointBankHost
{
    public static class Program
    {
        /// <summary>
        /// Maps each accepted operation name to the type its JSON request file is deserialized
        /// into. The same string must also name a method on IPointsBankImpl, because the reflection
        /// call below looks the method up by it. Keys use the default case-sensitive comparer, so
        /// "pointbalance" is rejected.
        /// </summary>
        private static readonly Dictionary<string, Type> MethodDataTypes = new Dictionary<string, Type>
        {
            { "AccountInfo", typeof(ParticipantIdentity) },
            { "Demographics", typeof(ParticipantIdentity) },
            { "PointBalance", typeof(ParticipantIdentity) },
            { "AccountBalances", typeof(ParticipantIdentity) },
            { "RedeemPoints", typeof(RedeemPointsSearchOptions) },
            { "CancelPoints", typeof(CancelPointsSearchOptions) },
            { "ReturnPoints", typeof(ReturnPointsSearchOptions) },
            { "ReversePoints", typeof(ReversePointsSearchOptions) },
            { "IssuePoints", typeof(IssuePointsSearchOptions) },
            { "TransactionHistory", typeof(TransactionSearchOptions) },
            { "HoldPoints", typeof(HoldPointsSearchOptions) },
            { "ServiceStatusCheck", typeof(ServiceStatusCheckSearchOptions) },
            { "TransactionHistoryExtended", typeof(TransactionExtendedSearchOptions) },
            { "AccountBalancesByDescription", typeof(AccountBalancesByDescriptionSearchOptions) }
        };

        public static int Main(string[] args)
        {
            // Checks the arguments before any file is read or the service is created, so bad input
            // costs nothing.
            if (args.Length != 2 || !MethodDataTypes.ContainsKey(args[0]))
            {
                Console.Error.WriteLine("Usage: PointBankHost.exe OPERATION REQUEST.json; operations: " + string.Join(", ", MethodDataTypes.Keys));
                // Exit code 2 marks a usage error, distinct from the 0 returned on success.
                return 2;
            }

            // The using block disposes the service after printing, and also when deserialization
            // or the call throws.
            using (IxdeDexPointBankService service = new IxdeDexPointBankService())
            {
                IPointsBankImpl pointsBank = service;
                // Each run gets fresh GUIDs for TransactionID and EventID, so two runs never share
                // an event identity.
                ImplementationDataObject data = new ImplementationDataObject
                {
                    MethodData = JsonConvert.DeserializeObject(File.ReadAllText(args[1]), MethodDataTypes[args[0]]),
                    appData = new ApplicationData(),
                    iEvent = new MMSEvent { ClientName = "PointBankHost", TransactionID = Guid.NewGuid().ToString(), EventID = Guid.NewGuid(), StartDateTime = DateTime.Now, Mode = Mode.In }
                };

                // Reflection finds the interface method by the operation name and passes the data
                // object as its single argument. An exception thrown inside that method arrives
                // wrapped in a TargetInvocationException.
                object result = typeof(IPointsBankImpl).GetMethod(args[0]).Invoke(pointsBank, new object[] { data });
                // StringEnumConverter writes enum values by name instead of number, and a null
                // result prints as null.
                Console.WriteLine(JsonConvert.SerializeObject(result, Formatting.Indented, new StringEnumConverter()));
            }

            return 0;
        }
    }
}
