// Stand-in for Google.Android.Material.DatePicker (MaterialDatePicker): called members only; a dialog answered by "date <id> <yyyy-mm-dd>" or its buttons.
using System;
using System.Collections.Generic;
using System.Globalization;
using global::Android.App;
using global::Android.OS;
using AndroidX.Fragment.App;
using StandIn;

namespace Google.Android.Material.DatePicker
{
    public interface IMaterialPickerOnPositiveButtonClickListener : global::Android.Runtime.IJavaObject
    {
        void OnPositiveButtonClick(Java.Lang.Object selection);
    }

    public class MaterialDatePicker : DialogFragment
    {
        readonly List<IMaterialPickerOnPositiveButtonClickListener> positive = new List<IMaterialPickerOnPositiveButtonClickListener>();
        // The chosen day's midnight in UTC, in milliseconds since 1970 (what the positive listeners get).
        long? selection;

        public bool AddOnPositiveButtonClickListener(IMaterialPickerOnPositiveButtonClickListener listener)
        {
            positive.Add(listener);
            return true;
        }

        public override global::Android.App.Dialog OnCreateDialog(Bundle savedInstanceState) => new PickerDialog(this);

        sealed class PickerDialog : global::Android.App.Dialog
        {
            readonly MaterialDatePicker picker;

            public PickerDialog(MaterialDatePicker picker) : base(picker.RequireContext())
            {
                this.picker = picker;
            }

            string Day => picker.selection is long ms ? DateTime.UnixEpoch.AddMilliseconds(ms).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : "none";

            internal override void DescribeDialog(Screen s)
            {
                s.Line("-- date picker --");
                s.Nested(() => s.Line("selected: " + Day + "  [positive: OK]" + (picker.selection == null ? " (disabled)" : "") + "  [negative: Cancel]  -> date <yyyy-mm-dd>"));
            }

            internal override bool DoDate(DateTime date)
            {
                picker.selection = (long)(date.Date - DateTime.UnixEpoch).TotalMilliseconds;
                return DoButton("positive");
            }

            internal override bool DoButton(string which)
            {
                which = which.ToLowerInvariant();
                if (which == "positive" || which == "ok")
                {
                    if (picker.selection == null)
                    {
                        throw new CommandException("OK is disabled: no date selected");
                    }
                    foreach (var l in picker.positive.ToArray())
                    {
                        l.OnPositiveButtonClick(picker.selection.Value);
                    }
                }
                else if (which != "negative" && which != "cancel")
                {
                    return false;
                }
                Dismiss();
                return true;
            }
        }

        public sealed class Builder : Java.Lang.Object
        {
            long? selection;

            public static Builder DatePicker() => new Builder();

            public Builder SetSelection(Java.Lang.Object selection)
            {
                this.selection = selection == null ? null : (long)selection;
                return this;
            }

            public MaterialDatePicker Build() => new MaterialDatePicker { selection = selection };
        }
    }
}
