using System;

namespace GallaTor.Data.Common {
    /// <summary>
    /// Dates written as a database expects them in SQL text.
    /// </summary>
    public interface IDbDateFormatting {
        string DBDateFormat { get; }

        string FormatSqlDate(int year, int month, int day, int hour, int minute, int second);

        string FormatSqlDate(int year, int month, int day);

        string FormatSqlDate(DateTime dt);
    }
}
