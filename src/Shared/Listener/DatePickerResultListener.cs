/*
 * Turns a Material date picker's confirmation into a callback with two DateTimes. A range
 * selection arrives as a Pair and gives start and end; a single selection gives the date plus
 * default(DateTime) as the second value.
 */
using AndroidX.Core.Util;
using Google.Android.Material.DatePicker;
using System;

namespace MeltaRo
{
    public class DatePickerResultListener : Java.Lang.Object, IMaterialPickerOnPositiveButtonClickListener
    {
        Action<DateTime, DateTime> callback;
        public DatePickerResultListener(Action<DateTime, DateTime> callback)
        {
            this.callback = callback;
        }

        public void OnPositiveButtonClick(Java.Lang.Object p0)
        {
            if (p0 is Pair f)
            {
                // Each millisecond count is added to Tools.UnixEpoch, and Kind is forced to
                // Unspecified.
                callback(DateTime.SpecifyKind(Tools.UnixEpoch.AddMilliseconds((long)f.First), DateTimeKind.Unspecified),
                         DateTime.SpecifyKind(Tools.UnixEpoch.AddMilliseconds((long)f.Second), DateTimeKind.Unspecified));
            }
            else
            {
                callback(DateTime.SpecifyKind(Tools.UnixEpoch.AddMilliseconds((long)p0), DateTimeKind.Unspecified), default);
            }
        }
    }
}
