/*
 * xUnit checks of CommonDBMethods' date formatting, flag and column helpers and MD5 hashing, each
 * comparing a call's result with a fixed expected value.
 */
using System;
using System.Data;
using Xunit;

namespace DataLayer.Tests
{
    public class CommonDBMethodsTests
    {
        [Fact]
        public void DatesTakeTheFormOfEachBackend()
        {
            var date = new DateTime(2024, 3, 5, 9, 7, 3, 250);
            // The expected forms are these: true gives zero-padded fields without milliseconds,
            // false drops the padding, the one-argument form adds milliseconds, and the date form
            // is day-month-year.
            Assert.Equal("2024-03-05 09:07:03", CommonDBMethods.DateTimeToString(true, date));
            Assert.Equal("2024-3-5 9:7:3", CommonDBMethods.DateTimeToString(false, date));
            Assert.Equal("2024-03-05 09:07:03.250", CommonDBMethods.DateTimeToString(date));
            Assert.Equal("05-03-2024", CommonDBMethods.DateTimeToStringDate(date));
        }

        [Fact]
        public void FlagsAndColumns()
        {
            Assert.Equal(1, CommonDBMethods.BoolToInt(true));
            Assert.Equal(0, CommonDBMethods.BoolToInt(false));
            var table = new DataTable();
            table.Columns.Add("name");
            Assert.True(CommonDBMethods.ContainColumn("name", table));
            Assert.False(CommonDBMethods.ContainColumn("id", table));
        }

        [Fact]
        public void Md5HashesVerifyInEitherCase()
        {
            string hash = CommonDBMethods.getMd5Hash("abc");
            Assert.Equal("900150983cd24fb0d6963f7d28e17f72", hash);
            // The upper-cased digest of abc still verifies, so the comparison ignores case, while
            // a different input fails.
            Assert.True(CommonDBMethods.verifyMd5Hash("abc", hash.ToUpperInvariant()));
            Assert.False(CommonDBMethods.verifyMd5Hash("abd", hash));
        }
    }
}
