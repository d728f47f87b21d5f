/*
 * Rules checked by GroupTagViewModel's OK command via ValidateAndThrow: tag type and line style
 * must be set, lengths positive, and distance and angle checked only when their fixed style is on.
 */
using FluentValidation;
using Landscape.Common.Models;

namespace Landscape.GroupTag.ViewModels;

internal class GroupTagViewModelValidator : AbstractValidator<GroupTagViewModel>
{
    public GroupTagViewModelValidator()
    {
        RuleFor(x => x.TagType).NotNull();
        RuleFor(x => x.Linestyle).NotNull();
        RuleFor(x => x.DetectRange).GreaterThan(0);
        RuleFor(x => x.ElbowLength).GreaterThan(0);
        RuleFor(x => x.Distance).GreaterThan(0).When(x => x.IsStyleFixDistance);
        RuleFor(x => x.Angle).GreaterThan(0).LessThanOrEqualTo(90).When(x => x.IsStyleFixAngle);
    }
}
