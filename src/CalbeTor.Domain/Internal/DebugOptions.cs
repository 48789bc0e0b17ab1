/*
 * Plain settable options: two Generate flags plus an OrderID and an InstanceName string.
 */
namespace CalbeTor.Domain.Internal
{
    public class DebugOptions
    {
        public bool GenerateOrder { get; set; }
        public string OrderID { get; set; }
        public string InstanceName { get; set; }
        public bool GenerateResult { get; set; }
    }
}
