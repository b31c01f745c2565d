/*
 * Contract for objects that receive a render response of an unspecified type.
 */
namespace Velrania.Rendering.Service.ResponseHandlers
{
	public interface IResponseHandler
	{
		void HandleResponse(object to);
	}
}
