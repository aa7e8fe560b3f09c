/*
 * Response envelope: a status code, a message and a response string.
 */
namespace MobileServices
{
    public class Result
    {
        public int Status { get; set; }
        public string Message { get; set; }
        public string Response { get; set; }
    }
}
