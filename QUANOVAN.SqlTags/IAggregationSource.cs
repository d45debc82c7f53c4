/*
 * Exposes an integer identifier and two optional loaded date-time borders.
 */
using System;

namespace QUANOVAN.SqlTags
{
    public interface IAggregationSource
    {
        int Id { get; }
        DateTime? LoadedBorder1 { get; }
        DateTime? LoadedBorder2 { get; }
    }
}
