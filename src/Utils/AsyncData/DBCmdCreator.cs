/*
 * Contracts for building and filling SQL Server stored-procedure commands, plus logging and
 * send-completion delegates. One interface prepares a command per enum value and fills its
 * parameters from an element. The other, internal one pairs a check procedure, whose result is
 * read as a bool, with a receive procedure whose reader rows become structType values.
 */
using System.Data.Sql;
using System.Data.SqlClient;
namespace RfidStation.Utils.AsyncData
{
    public delegate void LogFunc(string message);
    public delegate void DelegateSendCompleet(SqlConnection con);

    public interface IDBMultiCmdCreator<enumCmdTypes>
    {
        /// <summary>
        /// The command is passed by ref, so an implementation may replace the caller's SqlCommand
        /// reference.
        /// </summary>
        void PrepareStoredProc(SqlConnection con, enumCmdTypes cmdType, ref SqlCommand command);
        void ProcParamFill(SqlCommand cmd, enumCmdTypes cmdType, object element);
    }


    interface IDBRecvCmdCreator<structType>
    {
        void PrepareCheckStoredProc(SqlConnection con, ref SqlCommand chk_cmd);
        void ProcCheckParamFill(SqlCommand chk_cmd);
        bool ProcCheckResult(SqlCommand chk_cmd);
        void PrepareRecvStoredProc(SqlConnection con, ref SqlCommand recv_cmd);
        void ProcRecvParamFill(SqlCommand recv_cmd);
        structType ParseRow(SqlDataReader reader);
    }
}
