/*
 * Exposes DataWorker under this type name by forwarding each constructor to the matching
 * DataWorker constructor, always with null as the last argument. It adds no members of its own,
 * and its Obsolete attribute without the error flag makes each use raise a compiler warning.
 */
namespace IxveVel;
using System.Data.SqlClient;
using System;

/// <summary>
/// Definition eines "Bulk-Kopie"-Kommandos...
/// </summary>
[Obsolete("use DataWorker")]
public class BulkerParams: IxveVel.DataWorker
{
    public BulkerParams(string taskName, Bulker? bulker = null): base (taskName, bulker, null)
    {
    }
    public BulkerParams(string taskName, eWellKnownConnections wkSource, eWellKnownConnections[] wkDest, Bulker? bulker = null): base(taskName, wkSource, wkDest, bulker, null)
    {
    }

    public BulkerParams(string taskName, SqlConnection coSource, SqlConnection[] coDest, Bulker? bulker = null): base(taskName, coSource, coDest, bulker, null)
    {
    }

    public BulkerParams(string taskName, SqlConnection coSource, SqlConnection coDest, Bulker? bulker = null): base(taskName, coSource, coDest, bulker, null)
    {
    }
    public BulkerParams(string taskName, ELLATECConnection coSource, ELLATECConnection[] coDest, Bulker? bulker = null): base(taskName, coSource, coDest, bulker, null)
    {
    }
}
