/*
 * Names the table and columns where test audit records are stored.
 */
using System;

namespace Norrador.Core.Testing;

public interface ITestingAuditConfig
{
    string TableName { get; set; }
    string IdColumnName { get; set; }
    Guid UpdateUserIdColumnName { get; set; }
    string DataColumnName { get; set; }
}
