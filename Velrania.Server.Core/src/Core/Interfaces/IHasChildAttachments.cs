/*
 * Marks a type that exposes a settable array of child attachment strings.
 */
namespace Velrania.Server.Core.Interfaces {
	public interface IHasChildAttachments {
		string[] ChildAttachments { get; set; }
	}
}
