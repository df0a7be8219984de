using System;
using IxdeDex;
using MarsFramework;
using MarsFramework.Entities;
using MarsFramework.Interfaces;
using Obvifen.MMS.Entities.Core;
using Obvifen.MMS.Entities.Participant;
using Obvifen.MMS.Entities.Performance;
using Obvifen.MMS.Entities.PointsBank;
using Xunit;

namespace IxdeDexPointBank.Tests
{
    public class NotImplementedTests
    {
        private static ImplementationDataObject Data(object methodData)
        {
            return new ImplementationDataObject { MethodData = methodData, appData = new ApplicationData(), iEvent = new MMSEvent { ClientName = "Tests", TransactionID = Guid.NewGuid().ToString() } };
        }

        [Fact]
        public void UnsupportedCallsAnswerNotImplemented()
        {
            IPointsBankImpl pointsBank = new IxdeDexPointBankService();
            int notImplemented = int.Parse(ErrorFields.NOT_IMPLEMENTED.Split('|')[0]);
            Assert.Equal(notImplemented, pointsBank.ReversePoints(Data(new ReversePointsSearchOptions())).status.StatusCode);
            Assert.Equal(notImplemented, pointsBank.IssuePoints(Data(new IssuePointsSearchOptions())).status.StatusCode);
            Assert.Equal(notImplemented, pointsBank.TransactionHistory(Data(new TransactionSearchOptions())).status.StatusCode);
            Assert.Equal(notImplemented, pointsBank.HoldPoints(Data(new HoldPointsSearchOptions())).status.StatusCode);
            Assert.Equal(notImplemented, pointsBank.ServiceStatusCheck(Data(new ServiceStatusCheckSearchOptions())).status.StatusCode);
            Assert.Equal(notImplemented, pointsBank.AccountBalances(Data(new ParticipantIdentity())).status.StatusCode);
            Assert.Equal(notImplemented, pointsBank.TransactionHistoryExtended(Data(new TransactionExtendedSearchOptions())).status.StatusCode);
            Assert.Equal(notImplemented, pointsBank.AccountBalancesByDescription(Data(new AccountBalancesByDescriptionSearchOptions())).status.StatusCode);
        }
    }
}
