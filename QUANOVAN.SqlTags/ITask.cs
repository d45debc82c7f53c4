/*
 * A disposable unit of work; TryExecute returns a bool and can set the caller's isBreak flag
 * through ref.
 */
using System;

namespace QUANOVAN.SqlTags
{
    public interface ITask : IDisposable
    {
        bool TryExecute(ref bool isBreak);
    }
}
