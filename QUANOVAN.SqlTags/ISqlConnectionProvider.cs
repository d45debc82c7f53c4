/*
 * A disposable factory whose only member returns an ISqlConnection.
 */
using System;

namespace QUANOVAN.SqlTags
{
    public interface ISqlConnectionProvider : IDisposable
    {
        ISqlConnection CreateConnection();
    }
}
