/*
 * Callback signature for passing a caught exception to a handler.
 */
using System;

namespace Prirenix.Core
{
    public delegate void ExceptionHandler(Exception e);
}
