/*
 * Settable table and column names that the test audit provider copies during construction.
 */
using System;

namespace Norrador.Core.Testing;

public class TestingAuditConfig: ITestingAuditConfig
{
    public string TableName { get; set; }
    public string IdColumnName { get; set; }
    public Guid UpdateUserIdColumnName { get; set; }
    public string DataColumnName { get; set; }
}
