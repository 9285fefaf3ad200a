/*
 * Thrown when a data provider cannot be used in the requested test database mode; its Russian
 * message names both the provider and the mode.
 */
using System;
using Norrador.Core.Testing.Constants;

namespace Norrador.Core.Testing;

public class TestDbProviderTypeNotSupportedException: Exception
{
    public TestDbProviderTypeNotSupportedException(string providerTypeName, TestDbProviderType providerType) : base(
        $"Поставщик данных {providerTypeName} не поддерживается для тестирования в виде {providerType}")
    {
    }
}
