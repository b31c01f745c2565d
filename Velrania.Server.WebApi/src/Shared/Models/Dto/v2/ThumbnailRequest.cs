/*
 * v2 thumbnail request whose attributes validate input: Guid must be GUID-formatted, Size goes
 * through the PathTraversal check and Viewer through BoolFormat.
 */
using System;
using System.Linq.Expressions;

using Velrania.Shared.Models.Dto.v3;

using Microsoft.Practices.EnterpriseLibrary.Validation;
using Microsoft.Practices.EnterpriseLibrary.Validation.Validators;

using ServiceStack.ServiceHost;

namespace Velrania.Shared.Models.Dto.v2
{
    public class ThumbnailRequest : Request
    {
        [GuidFormat]
        public string Guid { get; set; }

        [PathTraversal]
        public string Size { get; set; }

        [BoolFormat]
        public bool Viewer { get; set; }
    }
}
