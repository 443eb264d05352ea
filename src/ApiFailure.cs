/*
 * A sealed exception whose only constructor hands its text to Exception as the message.
 */
using System;

namespace TruckAssistant
{
    internal sealed class ApiFailure : Exception
    {
        public ApiFailure(string text) : base(text) { }
    }
}
