/*
 * Holds one row of the profiles table. The constructor turns a numeric status code into display
 * text. Only AutoUpdate raises PropertyChanged, so later edits to the other properties are not
 * pushed to bound views.
 */
using System.ComponentModel;

namespace UpdateServer
{
    class ProfileData : INotifyPropertyChanged
    {
        // Правило для отображения в таблице профилей.
        public int N { get; set; }
        public string Name { get; set; }
        private bool _autoUpdate;
        public bool AutoUpdate {get { return _autoUpdate; }
                                // This raises PropertyChanged even when the value is unchanged.
                                // The constructor's assignment notifies nobody, because no handler
                                // can be subscribed yet.
                                set { _autoUpdate = value; OnPropertyChanged("AutoUpdate"); } }
        public string Period { get; set; }
        public string Status { get; set; }
        public string NextUpdate { get; set; }
        public string Description { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        public ProfileData(int n = 0, string name = "#unnamed#", bool autoUpdate = false, string period = "не определён",
            int status = 0, string nextUpdate = "------", string description = "#No description#")
        {
            N = n;
            Name = name;
            AutoUpdate = autoUpdate;
            Period = period;
            // Получить статус профиля согласно пришедшему числу
            switch (status)
            {
                case 0:
                    Status = "Создан успешно";
                    break;
                case 1:
                    Status = "Готов";
                    break;
                case 2:
                    Status = "Обновление..";
                    break;
                case 3:
                    Status = "Ошибка при обновлении";
                    break;
            }
            NextUpdate = nextUpdate;
            Description = description;
        }

        protected virtual void OnPropertyChanged(string propertyName)
        {
            // The handler is copied to a local first, so it cannot turn null between the check and
            // the call if the last subscriber detaches in between.
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
