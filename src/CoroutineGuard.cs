/*
 * Wraps a coroutine so that an exception from its MoveNext goes to failed and ends it quietly, and
 * cleanup runs however enumeration ends.
 */
using System;
using System.Collections;

namespace Loadstone.V81;

internal static class CoroutineGuard {
    internal static IEnumerator Run(IEnumerator inner, Action<Exception> failed, Action cleanup) {
        try {
            while (true) {
                var moved = false; object current = null; Exception exception = null;
                // The exception is caught into a variable because C# forbids yield return inside a
                // try that has a catch.
                try { moved = inner.MoveNext(); if (moved) current = inner.Current; }
                catch (Exception caught) { exception = caught; }
                if (exception != null) { failed(exception); yield break; }
                if (!moved) yield break;
                yield return current;
            }
        } finally {
            try { if (inner is IDisposable disposable) disposable.Dispose(); }
            finally { cleanup(); }
        }
    }
}
