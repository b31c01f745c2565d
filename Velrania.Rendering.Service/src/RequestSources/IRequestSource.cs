/*
 * Contract for request sources, which the service initializes, starts with itself as the state,
 * and stops.
 */
namespace Velrania.Rendering.Service.RequestSources
{
    internal interface IRequestSource
    {
        VelraniaThumbnailService Service { get; set; }
        void Initialize();
        void Start(object state);
        void Stop();
    }
}
