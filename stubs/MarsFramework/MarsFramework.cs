// Stand-in for the MMS host framework (MarsFramework): the interface the host calls the plug-in through, the
// status table, the monitor-queue logging and the settings decryption. Only the members the plug-in uses.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using Obvifen.MMS.Entities.Core;
using Obvifen.MMS.Entities.Performance;
using Obvifen.MMS.Entities.Performance.Interfaces;
using Obvifen.MMS.Entities.PointsBank;

namespace MarsFramework
{
    /// <summary>Each entry is "status code|detailed message|status message".</summary>
    public static class ErrorFields
    {
        public const string SUCCESS = "0|Success|Success";
        public const string PARTICIPANT_ERROR = "101|The participant could not be identified.|Participant Error";
        public const string INVALID_REQUEST = "102|The request is not valid.|Invalid Request";
        public const string PAYMENT_POINTS_ERROR = "103|The points payment could not be made.|Payment Points Error";
        public const string PROCESS_FAILURE = "104|{ExternalServiceCallName} process failure {ErrorCode}: {ErrorDescription}|Process Failure";
        public const string TIMEOUT = "105|The points provider did not answer in time.|Timeout";
        public const string SUBSYTEM_EXCEPTION = "106|The points provider could not be reached or failed.|Subsystem Exception";
        public const string UNKNOWN_ERROR = "107|Unknown error|Unknown Error";
        public const string NOT_IMPLEMENTED = "108|Operation not implemented by this points bank|Not Implemented";
    }
}

namespace MarsFramework.Entities
{
    public class ImplementationDataObject
    {
        public object MethodData { get; set; }
        public ApplicationData appData { get; set; }
        public IEvent iEvent { get; set; }
    }
}

namespace MarsFramework.Interfaces
{
    using MarsFramework.Entities;

    public interface IPointsBankImpl
    {
        AccountInfoSearchResult AccountInfo(ImplementationDataObject data);
        CancelPointsSearchResult CancelPoints(ImplementationDataObject data);
        DemographicsSearchResult Demographics(ImplementationDataObject data);
        PointBalanceSearchResult PointBalance(ImplementationDataObject data);
        RedeemPointsSearchResult RedeemPoints(ImplementationDataObject data);
        ReturnPointsSearchResult ReturnPoints(ImplementationDataObject data);
        ReversePointsSearchResult ReversePoints(ImplementationDataObject data);
        TransactionSearchResult TransactionHistory(ImplementationDataObject data);
        ServiceStausSearchResult ServiceStatusCheck(ImplementationDataObject data);
        HoldPointsSearchResult HoldPoints(ImplementationDataObject data);
        IssuePointsSearchResult IssuePoints(ImplementationDataObject data);
        AccountBalancesSearchResult AccountBalances(ImplementationDataObject data);
        TransactionExtendedSearchResult TransactionHistoryExtended(ImplementationDataObject data);
        AccountBalancesByDescriptionSearchResult AccountBalancesByDescription(ImplementationDataObject data);
    }
}

namespace MarsFramework.Helpers
{
    /// <summary>Plain stand-in for the host's monitor queue: one line a log entry or event on standard error.</summary>
    public static class EventServiceHelper
    {
        private static readonly Dictionary<string, int> serviceIds = new Dictionary<string, int>();

        public static void MakeLogEntry(string message, IEvent iEvent, Exception exception, string source, Severity severity)
        {
            Write(severity + " " + message + " [" + source + "] " + Describe(iEvent) + " " + exception.GetType().Name + ": " + exception.Message);
        }

        public static void MakeLogEntry(string message, IEvent iEvent, string source, object data, Severity severity)
        {
            Write(severity + " " + message + " [" + source + "] " + Describe(iEvent) + " " + new JavaScriptSerializer().Serialize(data));
        }

        public static void CreateEvent(MMSEvent mmsEvent)
        {
            Write("Event " + Describe(mmsEvent) + " service " + mmsEvent.ServiceID + " " + mmsEvent.Mode + " " + mmsEvent.StartDateTime.ToString("o") + " - " + mmsEvent.EndDateTime.ToString("o"));
        }

        public static int GetServiceIdFromServiceCode(string serviceCode)
        {
            lock (serviceIds)
            {
                int id;
                if (!serviceIds.TryGetValue(serviceCode, out id))
                {
                    id = serviceIds.Count + 1;
                    serviceIds.Add(serviceCode, id);
                }
                return id;
            }
        }

        private static string Describe(IEvent iEvent)
        {
            return iEvent == null ? "(no event)" : iEvent.ClientName + "/" + iEvent.TransactionID + "/" + iEvent.EventID;
        }

        private static void Write(string line)
        {
            Console.Error.WriteLine(DateTime.Now.ToString("o") + " " + line.Replace(Environment.NewLine, " "));
        }
    }
}

namespace MarsFramework.Cryptography
{
    /// <summary>AES-256-CBC with PKCS7 padding and the stand-in's own key and IV (the README shows how to encrypt a setting).</summary>
    public static class AESEncryptionDecryption
    {
        public const string KeyHex = "6d6d732d7374616e642d696e2d6b65792d666f722d697864656465782d617069";
        public const string IvHex = "6d6d732d7374616e642d696e2d69762e";

        public static string DecryptStringFromBytes_Aes(byte[] cipherText)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = FromHex(KeyHex);
                aes.IV = FromHex(IvHex);
                using (ICryptoTransform decryptor = aes.CreateDecryptor())
                using (StreamReader reader = new StreamReader(new CryptoStream(new MemoryStream(cipherText), decryptor, CryptoStreamMode.Read)))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        private static byte[] FromHex(string hex)
        {
            byte[] bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] = Convert.ToByte(hex.Substring(2 * i, 2), 16);
            }
            return bytes;
        }
    }
}
