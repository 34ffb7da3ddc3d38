/*
 * Declares the change-callback signature, which takes the change kind, the object and extra data,
 * plus a contract to add and remove callbacks per type through an IInvoker.
 */
using System;
using LorriNo.Core.ActionInterfaces;

namespace LorriNo.Core.DataAccess
{
    public delegate void ObjectChangedNotification(ObjectChangedNotificationType notification, object obj, object moreInfo);

    public interface IObjectNotificationSubscriptionManager
    {
        void AddTypeSubscription(Type type, ObjectChangedNotification subscriber, IInvoker invoker);
        void RemoveTypeSubscription(Type type, ObjectChangedNotification subscriber);
    }

}
