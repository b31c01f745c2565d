/*
 * Request naming a JavaScript runtime version as an unvalidated string.
 */
namespace Velrania.Shared.Models.Dto.v3
{
    public class JsRuntimeRequest : Request
    {
        public string Version { get; set; }
    }
}
