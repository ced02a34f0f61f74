/*
 * Holds the dashboard's current news item and signed-in user, replacing each whenever the event
 * aggregator publishes UpdateNews or UpdateUser; the setters raise change notification so bound
 * views refresh.
 */
using System;
using Acars.Events;
using Acars.Models;
using Prism.Events;
using Prism.Regions;

namespace Acars.ViewModels
{
    public class DashboardViewModel : ViewModelBase
    {
        private readonly IEventAggregator _events;
        private News _news;
        private User _user;

        public News News
        {
            get => _news;
            set => SetProperty(ref _news, value);
        }
        
        public User User
        {
            get => _user;
            set => SetProperty(ref _user, value);
        }
        
        public DashboardViewModel(IEventAggregator events)
        {
            _events = events;
            // Gives News a non-null value before the first UpdateNews arrives; User stays null
            // until an UpdateUser is published.
            News = new News { Subject = "", Body = "" };
            RegisterListeners();
        }

        private void RegisterListeners()
        {
            _events.GetEvent<UpdateNews>().Subscribe(n =>
            {
                News = n;
            });
            
            _events.GetEvent<UpdateUser>().Subscribe(u =>
            {
                User = u;
            });
        }
    }
}
