using FluentValidation;
using FluentValidation.Results;
using Microsoft.QnAMaker.Common.Models.DTOs;

namespace Microsoft.QnAMaker.Common.Models.ModelValidators
{
    /// <summary>
    /// A query needs a question that is not blank and a positive top; a null query is invalid.
    /// </summary>
    public class QueryDTOValidator : AbstractValidator<QueryDTO>
    {
        public QueryDTOValidator()
        {
            this.RuleFor(q => q.Question).NotEmpty();
            this.RuleFor(q => q.Top).GreaterThan(0);
        }

        protected override bool PreValidate(ValidationContext<QueryDTO> context, ValidationResult result)
        {
            if (context.InstanceToValidate == null)
            {
                result.Errors.Add(new ValidationFailure(string.Empty, "The query is null."));
                return false;
            }

            return true;
        }
    }
}
