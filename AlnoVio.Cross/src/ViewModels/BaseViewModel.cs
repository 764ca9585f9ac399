/*
 * Base view models that tell bound views about property changes and ask a host to push or pop
 * pages through events carrying StackArgs. PropertyChanged is always raised from inside
 * App.RunOnMainThread. Validation errors are held in a dictionary: IsValid is true only while it
 * is empty, and ValidationMessage puts each key on its own line. The generic subclass adds a typed
 * Value and an abstract Init that takes the parameter. Save, OnSaved, OnIsBusyChanged, HandleError
 * and Dispose are virtual hooks for subclasses to override.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;
using AlnoVio.Core;
using AlnoVio.Core.Services;
using AlnoVio.Logging;
using Xamarin.Forms;
using AlnoVio.Core.Exceptions;

namespace AlnoVio.Cross.ViewModels
{
	public abstract class BaseViewModel : INotifyPropertyChanged, IErrorHandler, IDisposable
	{
		bool isBusy = false;
		protected Stopwatch StopWatch = null;
		private bool stopWatchActive = false;
		public bool IsBusy
		{
			get { return isBusy; }
			set
			{
				isBusy = value;
				// Every set raises PropertyChanged and OnIsBusyChanged, even when the value is
				// unchanged, unlike SetProperty.
				OnPropertyChanged("IsBusy");
				OnIsBusyChanged();
			}
		}

		public event EventHandler Saved;
		
		public event PagePop OnPagePopped;

		protected void PopPage(bool modal = false)
		{
			if(OnPagePopped != null) {
				OnPagePopped(this, new StackArgs(null, modal));
			}
		}

		public event PagePush OnPagePushed;

		protected void PushPage(Page p, bool modal = false) {
			if(OnPagePushed != null) {
				OnPagePushed(this, new StackArgs(p, modal));
			}
		}
		
	    protected ISettingsService Settings { get; private set; }
	    public Dictionary<string, object> ValidationErrors { get; set; } = new Dictionary<string, object>();

		protected BaseViewModel(ISettingsService settings)
		{
			Settings = settings;
			StopWatch = new Stopwatch();
		}

		protected bool SetProperty<T>(
			ref T backingStore, T value,
			[CallerMemberName]string propertyName = null,
			Action onChanged = null)
		{
			// An equal value returns false with no onChanged call and no notification; otherwise
			// onChanged runs before PropertyChanged is raised.
			if (EqualityComparer<T>.Default.Equals(backingStore, value))
				return false;

			backingStore = value;
			if (onChanged != null)
				onChanged();
			OnPropertyChanged(propertyName);
			return true;
		}
		
		public void ToggleStop([CallerMemberName]string source = null)
		{
		}

		public void ResetValidationErrors()
		{
			ValidationErrors.Clear();
		}

		public virtual bool IsValid
		{
			get
			{
				return !ValidationErrors.Any();
			}
		}

		public virtual bool Save()
		{
			return false;
		}

		public virtual string ValidationMessage(string format =" - {0}")
		{
			// Example: keys "Name" and "Age" with the default format give " - Name\n - Age"; an
			// empty dictionary gives an empty string.
			var all = ValidationErrors.Keys.Select((m) => string.Format(format, m)).ToArray();
			return string.Join("\n", all);
		}

		public event PropertyChangedEventHandler PropertyChanged;
		protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
		{
			App.RunOnMainThread(() => {
				// The handler list is read inside the main-thread callback, so the handlers
				// attached when it runs are the ones called.
				var changed = PropertyChanged;
				if(changed != null) {
					changed(this, new PropertyChangedEventArgs(propertyName));
				}
			});
		}
		protected virtual void OnIsBusyChanged()
		{
		}
		protected virtual void OnSaved()
		{
			if(Saved != null)
				Saved(this, EventArgs.Empty);
		}

		public virtual void HandleError(Exception exception)
		{
			// Only the message is logged; a null exception logs the bare prefix.
			Logger.Error("Caught exception " + exception?.Message); 
		}

		public virtual void Dispose()
		{
			
		}
	}

	/// <summary>
	/// Base view model which takes a PARAMETER value, this represents a custom object used in passing a value from one viewmodel to another in a strongly typed way
	/// The VM has an init method with the PARAMETER object type passed in
	/// </summary>
	/// <typeparam name="TParameter">object type</typeparam>
	public abstract class BaseViewModel<TParameter> : BaseViewModel
	{
		protected TParameter Value { get; set; }

		protected BaseViewModel(ISettingsService settingsService) : base(settingsService) { }
		public abstract void Init(TParameter parameter);
	}
}
