// Stand-in for Microsoft.Practices.EnterpriseLibrary.Validation: validators for a type built from the
// System.ComponentModel.DataAnnotations attributes on its properties.
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Microsoft.Practices.EnterpriseLibrary.Validation.Validators;

namespace Microsoft.Practices.EnterpriseLibrary.Validation
{
	public abstract class Validator
	{
		public abstract ValidationResults Validate(object target);
	}

	public class ValidationResults
	{
		readonly List<ValidationResult> results;

		internal ValidationResults(List<ValidationResult> results)
		{
			this.results = results;
		}

		public bool IsValid
		{
			get { return results.Count == 0; }
		}
	}

	public static class ValidationFactory
	{
		public static Validator CreateValidator(Type targetType)
		{
			return new ObjectValidator();
		}
	}
}

namespace Microsoft.Practices.EnterpriseLibrary.Validation.Validators
{
	/// <summary>Checks the DataAnnotations validation attributes of the target's properties and type.</summary>
	public class ObjectValidator : Validator
	{
		public override ValidationResults Validate(object target)
		{
			var results = new List<ValidationResult>();
			System.ComponentModel.DataAnnotations.Validator.TryValidateObject(target, new ValidationContext(target, null, null), results, true);
			return new ValidationResults(results);
		}
	}
}
