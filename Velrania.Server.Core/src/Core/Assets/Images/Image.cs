/*
 * Adds nothing to Asset and, being internal, is usable only inside its own assembly.
 */
namespace Velrania.Server.Core.Assets.Images
{
    internal class Image : Asset 
    {
        public Image() : base()
        {
        }
    }
}
