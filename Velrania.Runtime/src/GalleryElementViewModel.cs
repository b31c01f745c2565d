/*
 * Minimal change-notifying view models; GalleryElementViewModel holds the title and subtitle that
 * GalleryElement pushes into it.
 */
using System;
using System.ComponentModel;
using Velrania.Runtime;

namespace Velrania.Runtime
{
	public class GalleryElementBaseViewModel : INotifyPropertyChanged
	{
		public event PropertyChangedEventHandler PropertyChanged;

		protected void OnPropertyChanged(string propertyName)
		{
			this.OnPropertyChanged(new PropertyChangedEventArgs(propertyName));
		}

		protected virtual void OnPropertyChanged(PropertyChangedEventArgs args)
		{
			// The handler is copied first, so an unsubscribe between the null check and the call
			// can't cause a null dereference.
			PropertyChangedEventHandler handler = this.PropertyChanged;
			if (handler != null)
				handler(this, args);
		}
	}

	public class GalleryElementViewModel : GalleryElementBaseViewModel
	{
		private string title;
		private string subTitle;

		public string Title
		{
			get { return this.title; }
			set
			{
				// Notifies only on a real change, so setting the same text again raises nothing.
				if (!object.Equals(this.title, value))
				{
					this.title = value;
					OnPropertyChanged("Title");
				}
			}
		}

		public string SubTitle
		{
			get { return this.subTitle; }
			set
			{
				if (!object.Equals(this.subTitle, value))
				{
					this.subTitle = value;
					OnPropertyChanged("SubTitle");
				}
			}
		}
	}
}
