/*
 * SIP2 command contract: build a request from a sequence number, then parse the response.
 */
namespace RfidStation.Utils.SIP2
{
    public interface ICommand
    {
        string CreateRequest(int seq);
        bool ParseResponse(string response);
    }
}
