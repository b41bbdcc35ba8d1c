using System;
using System.Threading.Tasks;

namespace VellaTec {
 public sealed partial class SetupWindow {
  /// <summary>
  /// Install runs off the UI thread. busy keeps the window from closing and the buttons stay off
  /// until it ends; its result or its error message is left in the status line.
  /// </summary>
  async Task RunAsync(){
   busy=true;install.Enabled=false;settings.Enabled=false;status.Text="Miletor Yazdırma kuruluyor. Açık baskı varsa bitmesini bekleyin…";
   try{await Task.Run(new Action(Package.Install));status.Text="Kurulum tamamlandı. Miletor Yazdırma arka planda çalışıyor; Miletor sitesinde Bilgisayarı bağla düğmesine basın.";}
   catch(Exception error){status.Text="Kurulum tamamlanamadı: "+error.Message;}
   finally{busy=false;install.Enabled=true;settings.Enabled=true;}
  }
 }
}
