/*
 * Lets a part expose a read-only Signature string.
 */
using Velrania.Parts;

namespace Velrania.Parts
{
    public interface IPartWithSignature
    {
        string Signature { get; }
    }
}
