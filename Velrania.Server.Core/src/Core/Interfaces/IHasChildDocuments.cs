/*
 * Marks a type that exposes a settable array of child document strings.
 */
namespace Velrania.Server.Core.Interfaces {
	public interface IHasChildDocuments {
		string[] ChildDocuments { get; set; }
	}
}
