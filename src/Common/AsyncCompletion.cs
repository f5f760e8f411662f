/*
 * Declares a generic callback that receives a result value and an exception.
 */
using System;

namespace Selnenia.Device.Common {

    public delegate void AsyncCompletion<TResult>(TResult result, Exception error);
}
