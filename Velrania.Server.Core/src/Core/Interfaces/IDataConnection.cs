/*
 * Declares a securable data connection with unique constraints: its data type, a string property
 * map, a read-only personalization flag, and key-based encrypt and decrypt steps.
 */
using System.Collections.Generic;
using Velrania.Server.Core.Data;

namespace Velrania.Server.Core.Interfaces
{
	public interface IDataConnection : ISecurableEntity, ICombinedConstraints
	{
		string DataType { get; set; }
		IDictionary<string, string> Properties { get; set; }
		bool IsPersonalized { get; }
		void Encrypt(string key);
		void Decrypt(string key);
	}
}
