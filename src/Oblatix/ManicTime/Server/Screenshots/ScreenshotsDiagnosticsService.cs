namespace Oblatix.ManicTime.Server.Screenshots;

public class ScreenshotsDiagnosticsService;
