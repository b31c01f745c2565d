/*
 * Gives access to the server Instance: loading it by id, by default or as the existing one,
 * flushing it, and persisting settings as string pairs. It also reads the API address, state,
 * users and supported data sources.
 */
using System;
using System.Collections.Generic;

namespace Velrania.Server.Core.Interfaces {
	public interface IInstanceService {
		void Flush(Instance instance);
		Uri GetApiUri();
		string GetState();
		IEnumerable<string> GetSupportedDataSources(string execid);
		int GetUserCount(string filter = null, bool wait = false);
		object GetUsers(string execid, int pagesize, int page, string filter = null, bool wait = false);
		Instance Load(string id);
		Instance Load();
		void PersistSettings(string id, IDictionary<string, string> settings);
		Instance LoadExisting();
		void UpdateSupportedDataSources(string id);
		void UpdateVersion(string id);
	}
}
