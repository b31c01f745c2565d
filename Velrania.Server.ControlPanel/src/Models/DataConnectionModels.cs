/*
 * Data connection view models: KpiGroup adds a KPI list to a data connection, and
 * DataSourceSourcesModel gathers containers, connection types, user groups and users for one page.
 */
using System.Collections.Generic;
using System.Web;
using System.Web.Script.Serialization;
using Velrania.Server.Core.Dto;

namespace Velrania.Server.ControlPanel.Models {
    public class KpiGroup : DataConnectionDto {
        public IEnumerable<KpiDto> KPIs { get; set; }
    }

    public class DataSourceSourcesModel {
      public DataSourceContainer Container { get; set; }
      public DataSourceContainer[] Containers { get; set; }
      public string[] ConnectionTypes { get; set; }
      public UserGroupDto[] UserGroups { get; set; }
      public MemberDto[] Users { get; set; }
    }
}
