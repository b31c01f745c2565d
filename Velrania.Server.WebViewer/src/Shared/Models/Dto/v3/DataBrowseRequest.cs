/*
 * Data browse request in which Hub matches "hub/3" or "3", and Parent must be a data container,
 * data connection or data view id.
 */
namespace Velrania.Shared.Models.Dto.v3
{

    using Velrania.Shared.Models;

    public class DataBrowseRequest : Request
    {
        [RegularExpression(ValidationPatterns.HUB_ID_PATTERN)]
        public string Hub { get; set; }

        /// <summary>
        /// A data view parent needs text after a colon, as in "dataview/7:sales"; "dataview/7"
        /// alone fails.
        /// </summary>
        [RegularExpression(ValidationPatterns.DATABROWSEREQUEST_PARENT_ID_PATTERN)]
        public string Parent { get; set; }
    }
}
