/*
 * Bit flags for capabilities. Each member is a distinct power of two, so several combine with |
 * and can be tested with & or HasFlag.
 */
using System;

namespace MailClient.CalDav
{
    [Flags]
    public enum DavOptions
    {
       Level1 = 1,
       Level2 = 2,
       Level3 = 4,
       AccessControl = 8,
       CalendarAccess = 16,
       CalendarSchedule = 32,
       CalendarAutoSchedule = 64,
       CalendarAvailablity = 128,
       InboxAvailability = 256,
       CalendarProxy = 512,
       CalendarServerPrivateEvents = 1024,
       CalendarServerPrivateComments = 2048,
       CalendarServerPrincipalPropertySearch = 4096,
       Addressbook = 8192,
       ExtendedMkcol = 16384,
       DaslBasicSearch = 32768
    }
}
