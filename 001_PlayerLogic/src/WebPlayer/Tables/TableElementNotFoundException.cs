/*
 * Three exception types for table element failures, named for an element that is missing, one that
 * cannot be interacted with, and a stale one; each takes a message and optionally an inner
 * exception. LiveTableElement lets TableElementNotFoundException pass through or turns it into a
 * fallback value.
 */
using System;

namespace PlayerLogic.WebPlayer.Tables
{
    public class TableElementNotFoundException : Exception
    {
        public TableElementNotFoundException(string message) : base(message) { }
        public TableElementNotFoundException(string message, Exception inner) : base(message, inner) { }
    }

    public class TableElementNotInteractableException : Exception
    {
        public TableElementNotInteractableException(string message) : base(message) { }
        public TableElementNotInteractableException(string message, Exception inner) : base(message, inner) { }
    }

    public class TableElementStaleException : Exception
    {
        public TableElementStaleException(string message) : base(message) { }
        public TableElementStaleException(string message, Exception inner) : base(message, inner) { }
    }
}
