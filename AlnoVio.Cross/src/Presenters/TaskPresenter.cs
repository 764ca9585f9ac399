/*
 * Exposes one TaskMessage's title, description, date and comments for binding, read from the
 * wrapped task on each get; Touch announces all four on the main thread so a row refreshes after
 * the task object changes.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using AlnoVio.Core.Models;

namespace AlnoVio.Cross.Presenters
{
    /// <summary>
    /// Binding presenter for one task row.
    /// </summary>
    public class TaskPresenter : INotifyPropertyChanged
    {
        public TaskMessage Task { get; private set; }

        public TaskPresenter(TaskMessage task)
        {
            Task = task;
        }

        public string Title => Task.Title;

        public string Description => Task.Description;

        public DateTime? Date => Task.Date;

        public string Comments => Task.Comments;

        public void Touch()
        {
            OnPropertyChanged(nameof(Title));
            OnPropertyChanged(nameof(Description));
            OnPropertyChanged(nameof(Date));
            OnPropertyChanged(nameof(Comments));
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // Handlers are not invoked when none are attached; the invocation is posted to the
            // main thread.
            if (PropertyChanged != null && propertyName != null)
            {
                App.RunOnMainThread(() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName)));
            }
        }
    }
}
