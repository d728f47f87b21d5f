using System;
using System.ComponentModel.DataAnnotations;

namespace DA.WPF;

public static class ValidationExtensions
{
    /// <summary>
    /// True when every validation attribute on the object's properties passes, [CustomValidation] included.
    /// </summary>
    public static bool Validate<T>(this T obj) => Validator.TryValidateObject(obj, new ValidationContext(obj), null, true);
}

/// <summary>
/// Fails for null and for an empty string.
/// </summary>
public class NotEmptyAttribute : ValidationAttribute
{
    public NotEmptyAttribute() : base("{0} must not be empty") { }

    public override bool IsValid(object value) => value is string s ? s.Length > 0 : value != null;
}

public class NotNullAttribute : ValidationAttribute
{
    public NotNullAttribute() : base("{0} is required") { }

    public override bool IsValid(object value) => value != null;
}

/// <summary>
/// Fails for a number below zero (and NaN).
/// </summary>
public class NonNegativeAttribute : ValidationAttribute
{
    public NonNegativeAttribute() : base("{0} must not be negative") { }

    public override bool IsValid(object value) => Convert.ToDouble(value) >= 0;
}

/// <summary>
/// Fails for a number below the minimum (and NaN).
/// </summary>
public class GreaterThanOrEqualAttribute : ValidationAttribute
{
    private readonly double minimum;

    public GreaterThanOrEqualAttribute(double minimum) : base($"{{0}} must be at least {minimum}") { this.minimum = minimum; }

    public override bool IsValid(object value) => Convert.ToDouble(value) >= minimum;
}
