/*
 * Request for one data item by a required GUID, optionally within a dashboard and with parameters.
 */
namespace Velrania.Shared.Models.Dto.v3
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;

    public class DataItemRequest : Request
    {
        /// <summary>
        /// Required rejects a null or empty Guid, while DashboardGuid and Parameters may be left
        /// out.
        /// </summary>
        [Required]
        [GuidFormat]
        public string Guid { get; set; }

        [GuidFormat]
        public string DashboardGuid { get; set; }

        public IEnumerable<DataItemParameter> Parameters { get; set; }
    }
}
