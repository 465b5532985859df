namespace UpdateServer
{
    /// <summary>
    /// Хранит информацию о профиле
    /// </summary>
    class UpdateData
    {
        // Правило для отображения в UpdateNow.xaml
        public int Id { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Tick state from the grid checkbox; UpdateNow clears it while collecting the rows.
        /// </summary>
        public bool Update { get; set; }

        public UpdateData(int id, string name, bool update = false)
        {
            Id = id;
            Name = name;
            Update = update;
        }
    }
}
