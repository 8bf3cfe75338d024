using System.Collections.Generic;
using DesktopClient.Model;
using System;
using DesktopClient.Logic;


namespace DesktopClient.Network {

    /// <summary>
    /// Network operations of the client; several methods return their results through callbacks
    /// rather than return values.
    /// </summary>
    public interface INetworkLayer
    {       
        /// <summary>
        /// Initializes Session object from config
        /// </summary>  
        void InitializeSession(Action<Session, Boolean> callback = null);	        		

        /// <summary>
        /// Получает изменения списка посетителей (новых/отконнекченных/поменявших статус) и список изменений
        /// </summary>
        /// <param name="revision">Номер ревизии</param>
        /// <param name="onReceivedNewVisitorsList">вызывается когда список посетителей получен</param>
        /// <param name="callback">вызывается после обработки списка посетителей</param>
        void GetVisitorList(string revision, Action<List<string>, List<WebVisitor>, DateTime, string, Action, bool> onReceivedNewVisitorsList, Action callback);

		
		/// <summary>
		/// Получает историю сообщений чата и блоков лога действий для нужного посетителя        
		/// </summary>
		/// <returns>Объединённый список в порядке хронологии</returns>
		/// <remarks>Лимитирует историю чатов до двух недель</remarks>
		List<BaseNotification> GetMessageHistory(string id, out DateTime? MinDate, int? limit=null);

        /// <summary>
        /// Отправляет объект message получателю с JID=to
        /// </summary>        
        void Notify<T>(T message, bool requireConfirmation = false, Action<bool, BaseNotification> deliveryCallback = null, bool store = false) where T : BaseNotification;

        /// <summary>
        /// Сообщение пришло, или сообщение пришло :-*_*
        /// </summary>
        event EventHandler<EventArgs<BaseNotification>> Notified;

        /// <summary>
        /// The session this layer works with.
        /// </summary>
        Session CurrentSession { get; }

		/// <summary>
		/// The operator list arrives in the callback, not as a return value.
		/// </summary>
		void GetOperatorsAsync(Action<List<Operator>> callback);

		/// <summary>
		/// Metadata is a plain string per visitor id, and the caller waits for the returned value.
		/// </summary>
		string GetVisitorMeta(string visitorId);
		/// <summary>
		/// Stores the metadata string for the given visitor id.
		/// </summary>
		void SetVisitorMeta(string visitorId, string data);
	}
}
