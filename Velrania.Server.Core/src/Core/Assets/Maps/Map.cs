/*
 * A public subtype that adds nothing to Asset, with the same fields and defaults.
 */
namespace Velrania.Server.Core.Assets.Maps
{
    public class Map : Asset 
    {
        public Map() : base()
        {
        }
    }
}
