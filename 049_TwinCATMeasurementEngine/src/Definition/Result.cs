/*
 * Carries success or failure as one value. The default value, with a null message, means success.
 * Any non-empty message means failure. Implicit conversions allow testing it as a bool and
 * returning a string as an error.
 */
using System;

namespace TwinCAT.Measurement.Engine.Definition;

public struct Result
{
    public readonly string ErrorMessage;

    public static Result Success => default(Result);

    public Result(string errorMessage)
    {
        // An empty message throws, so a failure always carries text.
        if (string.IsNullOrEmpty(errorMessage))
        {
            throw new ArgumentNullException("errorMessage");
        }

        ErrorMessage = errorMessage;
    }

    public bool Ok()
    {
        return ErrorMessage == null;
    }

    public static implicit operator bool(Result result)
    {
        return result.Ok();
    }

    public static implicit operator Result(string errorMessage)
    {
        return new Result(errorMessage);
    }
}
