/*
 * Joins the validation contracts with the placeholder text, value and server callback that the
 * validator extensions use.
 */
using System;
using System.Web.UI;
using Privobex.Web;

namespace Privobex.Web.Controls
{
    internal interface ISimpleValidatorEx : ISimpleValidationExpression, ISimpleValidator, IAttributeAccessor
    {
        string DefaultText { get; set; }
        Func<string, ValidationResults> ServerValidate { get; set; }
        string Value { get; set; }
    }
}
