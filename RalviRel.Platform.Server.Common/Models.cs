/*
 * Two plain data carriers. DataSend holds string, DataSet, Hashtable and object payloads with
 * business code, class and method names. DataResult holds a success flag that starts true, a
 * message, return payloads and a DataSend.
 */
using System.Data;
using System.Collections;

namespace RalviRel.Platform.Server.Common
{
    public class Models
    {
        public class DataSend
        {
            public string String;
            public DataSet DataSet;
            public Hashtable HashData;
            public object Obj;
            public string BizCode;
            public string ClassName;
            public string MethodName;            
        }
        public class DataResult
        {
            public bool IsSucc = true;
            public string Msg;
            public string RString;
            public DataSet RDataSet;
            public DataSend DataSend;
            public object Obj;
        }


    }
}
