namespace Oblatix.ManicTime.Server.Notifications;

public class NotificationService;
