namespace ModuleUpdate.Profile
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;
	using System.Threading;
	using System.Xml;

	using ModuleUpdate.Client;
	using ModuleUpdate.Core;
	using ModuleUpdate.Period;

	/// <summary>
	/// Менеджер профилей.
	/// </summary>
	public class ManagerProfile
	{
		#region Constants & Fields

		/// <summary>
		/// Интервал цикла потока в миллисекундах.
		/// </summary>
		private const int SleepInterval = 5 * 1000;

		/// <summary>
		/// Only used to build the profile folder path when deleting a profile's files.
		/// </summary>
		private readonly ModuleUpdate.Core.System _system;

		/// <summary>
		/// Список профилей.
		/// </summary>
		private readonly List<Profile> _profileCollection = new List<Profile>();

		/// <summary>
		/// Конфигурационный файл.
		/// </summary>
		private string _fileConfig;

		/// <summary>
		/// Девелегат.
		/// </summary>
		/// <param name="profileCollection">
		/// Коллекция профилей.
		/// </param>
		/// <returns>
		/// Обновление выполнено или нет.
		/// </returns>
		private delegate bool UpdateMethod(List<Profile> profileCollection);

		/// <summary>
		/// Поток.
		/// </summary>
		private Thread _thread;

		/// <summary>
		/// Флаг остановки потока.
		/// </summary>
		private bool _fStop;
		#endregion

		/// <summary>
		/// Создает экземпляр класса <see cref="ManagerProfile"/>.
		/// </summary>
		/// <param name="system">
		/// Система.
		/// </param>
		public ManagerProfile(ModuleUpdate.Core.System system)
		{
			_system = system;
		}

		/// <summary>
		/// Потоковый метод.
		/// </summary>
		private void Loop()
		{
			// Reused on every pass; it is cleared after each update so a profile is never carried
			// into the next pass.
			List<Profile> readyProfiles = new List<Profile>();

			// The stop flag is checked only after a sleep and an update pass, so Stop can wait up
			// to five seconds plus the time of any running update.
			do
			{
				// Any exception from a pass is logged and the loop continues, so one failing pass
				// never ends the thread.
				try
				{
					// The sleep comes first, so the first readiness check runs five seconds after
					// Start.
					Thread.Sleep(SleepInterval);

					// Проверка готовности.
					lock (_profileCollection) readyProfiles.AddRange(_profileCollection.Where(profile => profile.IsReady(DateTime.Now)));

					// Обновление указанных профилей.
					UpdateProfileCollection(readyProfiles);

					// Очистка коллекции профилей.
					readyProfiles.Clear();
				}
				catch (Exception e)
				{
					// The list is locked while readiness is read, and while profiles are added or
					// deleted, so only a failing check or update lands here.
					Log.WriteLog("Ошибка цикла обновление профиля. " + e.Message, Log.LogWarning);
					readyProfiles.Clear();
				}
			}
			while (!_fStop);
		}

		/// <summary>
		/// Запускает поток.
		/// </summary>
		/// <returns>
		/// результат выполнения.
		/// </returns>
		public bool Start()
		{
			// Задача процесса.
			_thread = new Thread(Loop);
			// Each call makes a new thread and clears the stop flag, so Start after Stop resumes
			// the updates.
			_fStop = false;
			_thread.Start();

			return true;
		}

		/// <summary>
		/// Остановка потока по времени.
		/// </summary>
		/// <returns>
		/// результат остановки.
		/// </returns>
		public bool Stop()
		{
			// Join below waits for the current sleep and update pass to finish before returning.
			_fStop = true;
			try
			{
				// Throws if Start was never called, because the thread is still null.
				_thread.Join();
			}
			catch (Exception)
			{
				Log.WriteLog("Менеджер профилей: ошибка останвки потока.", Log.LogError);
				throw;
			}

			return true;
		}

		/// <summary>
		/// Асинхронный вызов метода обновления.
		/// </summary>
		/// <param name="asyncCallback">
		/// Обработчик вызова.
		/// </param>
		/// <param name="asyncState">
		/// Объект состояния.
		/// </param>
		/// <param name="profileCollection">
		/// Коллекция профилей.
		/// </param>
		/// <returns>
		/// Объект состояния.
		/// </returns>
		public IAsyncResult BeginUpdateNow(AsyncCallback asyncCallback, Object asyncState, List<Profile> profileCollection)
		{
			// The delegate's BeginInvoke runs UpdateNow on a thread pool thread, possibly at the
			// same time as the background loop updating the same profiles.
			UpdateMethod d = UpdateNow;
			return d.BeginInvoke(profileCollection, asyncCallback, asyncState);
		}

		/// <summary>
		/// Обновление по указанному профилю.
		/// </summary>
		/// <param name="asyncResult">
		/// Результат АРI вызова.
		/// </param>
		/// <returns>
		/// результат обновления.
		/// </returns>
		public bool EndUpdateNow(IAsyncResult asyncResult)
		{
			// Only works with the IAsyncResult returned by BeginUpdateNow; any other kind fails
			// this cast.
			UpdateMethod caller = (UpdateMethod)((global::System.Runtime.Remoting.Messaging.AsyncResult)asyncResult).AsyncDelegate;
			return caller.EndInvoke(asyncResult);
		}

		/// <summary>
		/// Возвращает коллекцию профилей.
		/// </summary>
		/// <returns>
		/// Коллекция профилей.
		/// </returns>
		public List<Profile> GetProfileCollection()
		{
			// Returns the live list, not a copy, so callers' changes affect the loop and the saved
			// file.
			return _profileCollection;
		}

		/// <summary>
		/// Возвращает профиль.
		/// </summary>
		/// <param name="index">
		/// Индекс профиля.
		/// </param>
		/// <returns>
		/// Ссылка на профиль.
		/// </returns>
		public Profile GetProfile(int index)
		{
			if (index >= 0 && index < _profileCollection.Count)
			{
				return _profileCollection[index];
			}

			return null;
		}

		/// <summary>
		/// Получение ссылки на профиль.
		/// </summary>
		/// <param name="prof">
		/// Профиль.
		/// </param>
		/// <returns>
		/// Ссылка на профиль.
		/// </returns>
		public Profile GetProfile(Profile prof)
		{
			// Matches by reference, so an equal-looking profile that is a different object gives
			// null.
			return _profileCollection.FirstOrDefault(p => ReferenceEquals(p, prof));
		}

		/// <summary>
		/// Сохраняет коллекцию профилей.
		/// </summary>
		public void Save()
		{
			// Before Load has run, the file name is null and the call below only logs an error.
			Save(_fileConfig);
		}

		/// <summary>
		/// Сохраняет коллекцию профилей.
		/// </summary>
		/// <param name="filename">
		/// Имя файла списка профилей.
		/// </param>
		public void Save(string filename)
		{
			// An empty name is logged and nothing is written.
			if (string.IsNullOrEmpty(filename))
			{
				Log.WriteLog("Не правильный файл списка профилей.", Log.LogError);
				return;
			}

			XmlDocument xmlDoc = new XmlDocument();
			// Only each profile's file name is written here; profile settings are saved by
			// SaveProfiles or Profile.Save.
			xmlDoc.LoadXml("<ProfileCollection></ProfileCollection>");
			XmlNode profNode;
			XmlAttribute vAttrib;

			// Перебор профилей
			foreach (Profile profile in _profileCollection)
			{
				profNode = xmlDoc.CreateElement("Profile");
				vAttrib = xmlDoc.CreateAttribute("filename");
				vAttrib.Value = profile.GetFilename();

				try
				{
					if (profNode.Attributes != null)
					{
						profNode.Attributes.Append(vAttrib);
					}
				}
				catch
				{
					Log.WriteLog("Save profile collection:" + filename + ". Ошибка типа атрибута. ", Log.LogFatalError);
				}

				try
				{
					if (xmlDoc.DocumentElement != null)
					{
						xmlDoc.DocumentElement.AppendChild(profNode);
					}
				}
				catch
				{
					Log.WriteLog("Xml document. Exception: Save profile collection:" + filename + ". Элемент не создан.", Log.LogFatalError);
				}
			}

			try
			{
				// The file is saved only after all profiles are appended, so a failed node append
				// still leaves the rest in the file.
				xmlDoc.Save(filename);
			}
			catch
			{
				Log.WriteLog("Xml document. Exception: сохранение файла не возможно.", Log.LogError);
				throw;
			}
		}

		/// <summary>
		/// Сохраняет все коллекции профилей ( Кроме свойств).
		/// </summary>
		public void SaveProfiles()
		{
			foreach (Profile profile in _profileCollection)
			{
				profile.Save();
			}
		}

		/// <summary>
		/// Загружает профили из конфигурационного файла.
		/// </summary>
		/// <param name="filename">
		/// Имя файла конфигурации.
		/// </param>
		public void Load(string filename)
		{
			if (string.IsNullOrEmpty(filename))
			{
				Log.WriteLog("Не правильный файл списка профилей.", Log.LogError);
				return;
			}

			// Сохранение ссылки на конфигурационный файл профилей.
			_fileConfig = filename;
			XmlDocument xmlDoc = new XmlDocument();
			// With no resolver, external DTDs and entities are not fetched while loading.
			xmlDoc.XmlResolver = null;

			try
			{
				// The list is replaced by the file's profiles only once the file has loaded.
				xmlDoc.Load(filename);
			}
			catch
			{
				Log.WriteLog("Xml document. Exception. Ошибка загрузки файла: " + filename, Log.LogError);
				throw;
			}
			_profileCollection.Clear();

			if (xmlDoc.DocumentElement != null)
			{
				XmlNodeList nodeList = xmlDoc.DocumentElement.ChildNodes;

				// Перебор профилей.
				foreach (XmlNode node in nodeList)
				{
					if (node.Name == "Profile")
					{
						try
						{
							if (node.Attributes != null)
							{
								// A missing filename attribute throws a null reference that the
								// catch logs, and the element is skipped.
								string filenameProfile = node.Attributes["filename"].Value;
								CreateProfile(filenameProfile);
							}
						}
						catch
						{
							Log.WriteLog(string.Format("Xml document. Exception: {0}:  Атрибут <filename> не найден.", node.Name), Log.LogFatalError);
						}
					}
				}
			}

			// Перебор профилей
			foreach (Profile profile in _profileCollection)
			{
				try
				{
					// Loads every profile in the list, including ones that were present before
					// this call.
					profile.Load();
				}
				catch
				{
					Log.WriteLog(string.Format("Менеджер профилей: Профиль не загружен: {0}.", profile.GetFilename()), Log.LogError);
				}
			}
		}

		/// <summary>
		/// Добавление профиля в менеджер профилей.
		/// </summary>
		/// <param name="filename">
		/// Имя файла профиля.
		/// </param>
		/// <param name="autoUpdate">
		/// Поставить на автообновление ?
		/// </param>
		/// <param name="name">
		/// Имя профиля.
		/// </param>
		/// <param name="description">
		/// Описание профиля.
		/// </param>
		/// <param name="dataTime">
		/// Дата последнего обновления.
		/// </param>
		/// <param name="period">
		/// Период обновления.
		/// </param>
		/// <param name="save">
		/// Сохранять ?
		/// </param>
		/// <returns>
		/// Профиль.
		/// </returns>
		public Profile AddProfile(string filename, bool autoUpdate, string name, string description, DateTime dataTime, Period period = null, bool save = true)
		{
			// The profile is added to the list before its settings are filled in, so the
			// background loop may see it half set.
			Profile profile = CreateProfile(filename);
			profile.SetAutoUpdate(autoUpdate);
			profile.SetName(name);
			profile.SetDescription(description);
			profile.SetDateTime(dataTime);
			profile.SetPeriod(period ?? new Period());

			if (save)
			{
				profile.Save();
				Save();
			}

			return profile;
		}

		/// <summary>
		/// Добавление профиля в менеджер профилей.
		/// </summary>
		/// <param name="name">
		/// Имя профиля.
		/// </param>
		/// <param name="autoUpdate">
		/// Поставить на автообновление ?
		/// </param>
		/// <param name="description">
		/// Описание профиля.
		/// </param>
		/// <param name="period">
		/// Период обновления.
		/// </param>
		/// <param name="save">
		/// Сохранять ?
		/// </param>
		/// <returns>
		/// Профиль.
		/// </returns>
		public Profile AddProfile(string name, bool autoUpdate, string description, Period period = null, bool save = true)
		{
			// For example, the name "main" gives the file "main.xml".
			Profile profile = CreateProfile(name + ".xml");
			profile.SetAutoUpdate(autoUpdate);
			profile.SetName(name);
			profile.SetDescription(description);
			profile.SetDateTime(DateTime.Now);
			profile.SetPeriod(period ?? new Period());


			if (save)
			{
				profile.Save();
				Save();
			}

			return profile;
		}

		/// <summary>
		/// Добавление профиля.
		/// </summary>
		/// <param name="profile">
		/// Профиль.
		/// </param>
		public void AddProfile(Profile profile)
		{
			// The Id equals the position in the list: after three profiles the next gets Id 3.
			lock (_profileCollection)
			{
				profile.Id = _profileCollection.Count;
				_profileCollection.Add(profile);
			}
		}

		/// <summary>
		/// Удаляет профиль из менеджера профилей и кофигурационного файла.
		/// </summary>
		/// <param name="profile">
		/// Профиль.
		/// </param>
		/// <param name="save">
		/// Сохранять ?
		/// </param>
		public void DelProfile(Profile profile, bool save = true)
		{
			// Removed from the list first; the file deletions below still run if the profile was
			// not in it.
			lock (_profileCollection) _profileCollection.Remove(profile);

			// The path joins with a backslash, so it assumes Windows paths.
			if (File.Exists(_system.GetConfig().ProfilesPath + "\\" + profile.GetFilename()))
			{
				try
				{
					File.Delete(_system.GetConfig().ProfilesPath + "\\" + profile.GetFilename());
				}
				catch (Exception e)
				{
					Log.WriteLog(string.Format("Удаление профиля: Файла профиля не существует. {0}\\{1}. {2}", _system.GetConfig().ProfilesPath, profile.GetFilename(), e.Message), Log.LogWarning);
				}
			}

			// Удаление сценария
			if (File.Exists(string.Format("{0}\\{1}.scn", _system.GetConfig().ProfilesPath, profile.GetFilename())))
			{
				try
				{
					File.Delete(string.Format("{0}\\{1}.scn", _system.GetConfig().ProfilesPath, profile.GetFilename()));
				}
				catch (Exception e)
				{
					Log.WriteLog(string.Format("Удаление сценария: Файла сценария не существует. {0}\\{1}.scn {2}", _system.GetConfig().ProfilesPath, profile.GetFilename(), e.Message), Log.LogWarning);
				}
			}

			// Удаление лога
			if (File.Exists(string.Format("{0}\\{1}.log", _system.GetConfig().ProfilesPath, profile.GetFilename())))
			{
				try
				{
					File.Delete(string.Format("{0}\\{1}.log", _system.GetConfig().ProfilesPath, profile.GetFilename()));
				}
				catch (Exception e)
				{
					Log.WriteLog(string.Format("Удаление лога: Файла лога не существует. {0}\\{1}.log {2}", _system.GetConfig().ProfilesPath, profile.GetFilename(), e.Message), Log.LogWarning);
				}
			}

			// Переиндексация идентификаторов профилей.
			int i = 0;
			// After a removal, Ids are renumbered so each again equals the list position.
			foreach (Profile prof in _profileCollection)
			{
				prof.Id = i;
				i++;
			}

			if (save)
			{
				Save();
			}
		}

		/// <summary>
		/// Удаление профиля по индексу.
		/// </summary>
		/// <param name="index">
		/// Индекс профиля.
		/// </param>
		public void DelProfile(int index)
		{
			// Unlike the other overload, this only removes it from the list and renumbers the Ids:
			// no files are deleted and nothing is saved.
			Profile profile = GetProfile(index);
			if (profile != null)
			{
				lock (_profileCollection) _profileCollection.Remove(profile);
			}
			int i = 0;
			foreach (Profile prof in _profileCollection) prof.Id = i++;
		}

		/// <summary>
		/// Создается профиля по имени файла.
		/// </summary>
		/// <param name="filename">
		/// Имя файла профиля.
		/// </param>
		/// <returns>
		/// Ссылка на профиль.
		/// </returns>
		public Profile CreateProfile(string filename)
		{
			Profile profile = new Profile(_system, filename);
			AddProfile(profile);
			return profile;
		}

		/// <summary>
		/// Удаляет клиента из всех профилей по ссылке.
		/// </summary>
		/// <param name="client">
		/// Клиент.
		/// </param>
		public void RemoveClient(Client client)
		{
			// Перебор профилей
			foreach (Profile profile in _profileCollection)
			{
				// Удаление клиента
				profile.DelClient(client);
			}
		}

		/// <summary>
		/// Возвращает профиль.
		/// </summary>
		/// <param name="filename">
		/// Имя файла профиля.
		/// </param>
		/// <returns>
		/// Ссылка на профиль.
		/// </returns>
		public Profile GetProfile(string filename)
		{
			// Ordinal, case-sensitive match; the first profile with that name wins when names
			// repeat.
			return _profileCollection.FirstOrDefault(profile => profile.GetFilename() == filename);
		}

		/// <summary>
		/// Обновляет профили по коллекции профилей.
		/// </summary>
		/// <param name="profileCollection">
		/// Коллекция профилей.
		/// </param>
		/// <returns>
		/// false, если обновление какого-либо профиля не удалось.
		/// </returns>
		public bool UpdateProfileCollection(List<Profile> profileCollection)
		{
			bool result = true;
			foreach (Profile profile in profileCollection)
			{
				try
				{
					// Each profile's failure is logged and the others still run.
					profile.Update();
				}
				catch
				{
					Log.WriteLog("Ошибка обновления профиля.", Log.LogWarning);
					result = false;
				}
			}
			return result;
		}

		/// <summary>
		/// Обновляет по указанному профилю.
		/// </summary>
		/// <param name="profileCollection">
		/// Коллекция профилей.
		/// </param>
		/// <returns>
		/// результат обновления.
		/// </returns>
		public bool UpdateNow(List<Profile> profileCollection)
		{
			// False when an update of any profile failed.
			return UpdateProfileCollection(profileCollection);
		}
	}
}
