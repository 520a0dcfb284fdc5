using System;
using System.Runtime.CompilerServices;
using Proxy.Mono.Utility.PrxCom;

namespace Proxy.Mono.Transport.PrxNetClient
{
	/// <summary>
	/// Класс описывает зарегистрированное приложение и оповещает о новых подключениях к нему.
	/// </summary>
	public sealed class ServerApplication
	{
		public delegate void NewApplicationHandler(String station, ClientApplication appInterface);

		private NewApplicationHandler newApplication;
		private String application;

		public event NewApplicationHandler NewApplication
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			add
			{
				newApplication += value;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			remove
			{
				newApplication -= value;
			}
		}

		/// <summary>
		/// Конструктор.
		/// Параметр application - описание приложения, для которого соответствующий Прокси-Порт поддерживает такую обработку.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public ServerApplication(String application)
		{
			Application = application;
		}

		/// <summary>
		/// Позволяет определить, что приложение готово общаться с клиентом.
		/// </summary>
		/// <param name="station">Имя Прокси-столa.</param>
		/// <param name="app">Выделенный объект уровня приложения.</param>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void NotifyNewApplication(String station, ClientApplication app)
		{
			newApplication?.Invoke(station, app);
		}

		private String Application { [MethodImpl(MethodImplOptions.NoInlining)] set { application = value; } }
	}
}
