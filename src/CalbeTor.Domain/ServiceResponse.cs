/*
 * ServiceResponse carries a numeric code and message, and ResponseData<T> adds a typed payload;
 * both factories fill in Success and an empty message.
 */
namespace CalbeTor.Domain
{
    /// <summary>
    /// Success is 1 here, while CalbeTorService methods use 0 to mean success.
    /// </summary>
    public class ServiceResponse
    {
        public const int Success = 1;

        public int ResponseCode { get; set; }
        public string ResponseMessage { get; set; }

        public static ServiceResponse CreateSuccess() => new ServiceResponse() { ResponseCode = Success, ResponseMessage = string.Empty };
    }

    public class ResponseData<T> : ServiceResponse
    {
        public T Data { get; set; }

        /// <summary>
        /// The code is Success whatever the data holds, so passing null still reports success.
        /// </summary>
        public static ResponseData<T> Create(T data) => new ResponseData<T>() { ResponseCode = Success, ResponseMessage = string.Empty, Data = data };
    }
}
