/*
 * Declares a WCF contract, named BaseServer, whose single operation maps DataSend to DataResult.
 */
using static RalviRel.Platform.Server.Common.Models;
using System.ServiceModel;

namespace RalviRel.Platform.Server.Interface
{
    [ServiceContract(Name = "BaseServer")]
    public interface IBiz
    {
        [OperationContract]
        DataResult DealBiz(DataSend dataSend);
    }
}
