/*
 * Provides bindable edit models: a base that raises PropertyChanged only when a setter really
 * changes a value, a time range held as start and end text, and a day with an allowed flag, an
 * optional hour/minute quota as text and an observable list of ranges. Because a day copies
 * another through its setters, bound views are told about each field that changes.
 */
namespace ParentalControl.Core.Editing;

using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

/// <summary>
/// Base des modèles d'édition bindables : ne dépend que de System.ComponentModel.
/// </summary>
public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Compares with the default equality comparer. An equal value leaves the field and listeners
    /// untouched and returns false, so callers can react only to real changes.
    /// </summary>
    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        return true;
    }

    /// <summary>
    /// Raises the event for a named property without storing anything, for values computed from
    /// other state.
    /// </summary>
    protected void Notify(string propertyName)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}

/// <summary>Une tranche horaire éditable.</summary>
public sealed class TimeRangeEditModel(string start, string end) : ObservableObject
{
    private string _start = start;
    private string _end = end;

    public string Start { get => _start; set => Set(ref _start, value); }

    public string End { get => _end; set => Set(ref _end, value); }
}

/// <summary>Un jour éditable : autorisé/refusé + tranches + quota optionnel.</summary>
public sealed class DayEditModel : ObservableObject
{
    private bool _isAllowed;
    private bool _hasQuota;
    private string _quotaHours = "1";
    private string _quotaMinutes = "0";

    public DayEditModel(DayOfWeek day)
    {
        Day = day;
    }

    public DayOfWeek Day { get; }

    public string DayName => FrenchDays.Name(Day);

    public ObservableCollection<TimeRangeEditModel> Ranges { get; } = [];

    public bool IsAllowed { get => _isAllowed; set => Set(ref _isAllowed, value); }

    public bool HasQuota { get => _hasQuota; set => Set(ref _hasQuota, value); }

    public string QuotaHours { get => _quotaHours; set => Set(ref _quotaHours, value); }

    public string QuotaMinutes { get => _quotaMinutes; set => Set(ref _quotaMinutes, value); }

    /// <summary>
    /// Appends a one-hour range starting one hour after the last range ends: a last end of 18:00
    /// gives 19:00–20:00. With no ranges, an end that doesn't parse, or an end at 22:00 or later,
    /// it appends 16:00–18:00.
    /// </summary>
    public void AddRange()
    {
        if (Ranges.Count > 0)
        {
            var last = Ranges[^1];
            if (TimeText.TryParse(last.End, true, out var lastEnd) && lastEnd < TimeSpan.FromHours(22))
            {
                var start = lastEnd + TimeSpan.FromHours(1);
                var end = start + TimeSpan.FromHours(1);
                Ranges.Add(new TimeRangeEditModel(TimeText.Format(start), TimeText.Format(end)));
                return;
            }
        }

        Ranges.Add(new TimeRangeEditModel("16:00", "18:00"));
    }

    public void CopyFrom(DayEditModel other)
    {
        IsAllowed = other.IsAllowed;
        HasQuota = other.HasQuota;
        QuotaHours = other.QuotaHours;
        QuotaMinutes = other.QuotaMinutes;
        // Ranges are rebuilt with new instances, so later edits to this day leave the source day's
        // ranges alone.
        Ranges.Clear();
        foreach (var range in other.Ranges)
            Ranges.Add(new TimeRangeEditModel(range.Start, range.End));
    }
}
