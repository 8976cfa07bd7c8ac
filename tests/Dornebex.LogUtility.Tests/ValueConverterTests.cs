/*
 * Checks ValueConverter.ChangeType: numbers convert between types, and null or DBNull gives the
 * supplied default. A bool is true only for "1", "true" in any case, or the number 1. A Guid comes
 * from its string or its 16 bytes, with Guid.Empty otherwise. Enums and nullables convert through
 * their underlying type.
 */
using System;
using UtilitiesLibrary.Data.SQLiteUtilities;
using Xunit;

namespace Dornebex.LogUtility.Tests
{
    public class ValueConverterTests
    {
        [Fact]
        public void ChangeTypeConvertsOrGivesTheDefault()
        {
            Assert.Equal(42, ValueConverter.ChangeType<int>(42L));
            Assert.Equal(7, ValueConverter.ChangeType(null, 7));
            Assert.Equal(7, ValueConverter.ChangeType(DBNull.Value, 7));
            Assert.Equal("3.5", ValueConverter.ChangeType<string>(3.5m));
        }

        [Fact]
        public void BoolStringsAreTrueOnlyForOneAndTrue()
        {
            Assert.True(ValueConverter.ChangeType<bool>("1"));
            Assert.True(ValueConverter.ChangeType<bool>("TRUE"));
            Assert.False(ValueConverter.ChangeType<bool>("yes"));
            Assert.True(ValueConverter.ChangeType<bool>(1L));
        }

        [Fact]
        public void GuidsComeFromStringsAndBytes()
        {
            Guid guid = Guid.NewGuid();
            Assert.Equal(guid, ValueConverter.ChangeType<Guid>(guid.ToString()));
            Assert.Equal(guid, ValueConverter.ChangeType<Guid>(guid.ToByteArray()));
            // An empty string and a number cannot form a Guid, so both give Guid.Empty.
            Assert.Equal(Guid.Empty, ValueConverter.ChangeType<Guid>(""));
            Assert.Equal(Guid.Empty, ValueConverter.ChangeType<Guid>(12L));
        }

        [Fact]
        public void EnumsAndNullablesConvertThroughTheirUnderlyingType()
        {
            // A long maps to the enum member with that numeric value. A null input gives a null
            // nullable.
            Assert.Equal(LogType.Warning, ValueConverter.ChangeType<LogType>(2L));
            Assert.Equal(5, ValueConverter.ChangeType<int?>(5L));
            Assert.Null(ValueConverter.ChangeType<int?>(null));
            Assert.Equal(LogType.Error, ValueConverter.ChangeType<LogType?>(3L));
        }
    }
}
