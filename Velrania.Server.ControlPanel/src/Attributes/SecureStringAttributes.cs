/*
 * Validation of SecureString fields, which the string attributes cannot read, and their binding
 * from posted form values.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Runtime.InteropServices;
using System.Security;
using System.Web.Mvc;
using Velrania.Server.Core.Extensions;

namespace Velrania.Server.ControlPanel.Attributes
{
    /// <summary>
    /// Passes when a SecureString's Length is between MinimumLength and MaximumLength, both ends
    /// included. MinimumLength defaults to 0.
    /// </summary>
    public class SecureStringLengthAttribute : ValidationAttribute
    {
        public SecureStringLengthAttribute(int maximumLength)
        {
            MaximumLength = maximumLength;
        }

        public int MaximumLength { get; private set; }
        public int MinimumLength { get; set; }

        public override bool IsValid(object value)
        {
            // The as cast also gives null for a value of any other type, so that value passes too.
            var secure = value as SecureString;
            // Absent values are left to Required.
            return secure == null || (secure.Length >= MinimumLength && secure.Length <= MaximumLength);
        }

        public override string FormatErrorMessage(string name)
        {
            // The template receives the field name as {0}, the maximum as {1} and the minimum as
            // {2}.
            return string.Format(ErrorMessageString, name, MaximumLength, MinimumLength);
        }
    }

    public class SecureStringCompareAttribute : ValidationAttribute
    {
        public SecureStringCompareAttribute(string otherProperty)
        {
            OtherProperty = otherProperty;
        }

        public string OtherProperty { get; private set; }

        protected override ValidationResult IsValid(object value, ValidationContext validationContext)
        {
            // OtherProperty must name a public instance property of the validated type. Reflection
            // reads it from the same object being validated.
            var other = validationContext.ObjectType.GetProperty(OtherProperty).GetValue(validationContext.ObjectInstance, null) as SecureString;
            // Both sides are compared as plain strings with ordinal equality, so two nulls match
            // and null never matches a set value.
            return Plain(value as SecureString) == Plain(other) ? ValidationResult.Success : new ValidationResult(FormatErrorMessage(validationContext.DisplayName));
        }

        private static string Plain(SecureString value)
        {
            if (value == null)
                return null;
            // The characters are copied into an unmanaged buffer and read into a managed string.
            // The finally block then zeroes and frees the buffer, even if reading throws.
            var pointer = Marshal.SecureStringToGlobalAllocUnicode(value);
            try
            {
                return Marshal.PtrToStringUni(pointer);
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(pointer);
            }
        }
    }

    public class SecureStringModelBinder : IModelBinder
    {
        public object BindModel(ControllerContext controllerContext, ModelBindingContext bindingContext)
        {
            var value = bindingContext.ValueProvider.GetValue(bindingContext.ModelName);
            if (value == null)
                return null;
            // Model state keeps an empty value, so a redisplayed form does not write the posted
            // text back into the field.
            bindingContext.ModelState.SetModelValue(bindingContext.ModelName, new ValueProviderResult("", "", value.Culture));
            // An empty post binds as null, which the length check lets through and Required can
            // reject.
            return string.IsNullOrEmpty(value.AttemptedValue) ? null : value.AttemptedValue.ToSecureString();
        }
    }
}
