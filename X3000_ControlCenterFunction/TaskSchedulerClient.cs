using System;
using Microsoft.Win32.TaskScheduler;

namespace X3000_ControlCenterFunction
{
    public class TaskSchedulerClient : IDisposable
    {
        private readonly TaskService _service = new TaskService();

        /// <summary>
        /// Legt die Aufgabe name aus dem XML einer Aufgabendefinition an (oder ersetzt sie), mit deren Benutzer und Anmeldeart.
        /// </summary>
        public void Create(string name, string xmlText)
        {
            using (TaskDefinition definition = _service.NewTask())
            {
                definition.XmlText = xmlText;
                _service.RootFolder.RegisterTaskDefinition(name, definition);
            }
        }

        public void Delete(string name)
        {
            _service.RootFolder.DeleteTask(name, false);
        }

        public void Dispose()
        {
            _service.Dispose();
        }
    }
}
