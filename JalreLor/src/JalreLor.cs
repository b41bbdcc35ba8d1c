/*
 * Works out how a design of a given size maps onto the page a Windows printer driver actually
 * reports, and throws instead of printing when the two disagree. NativeDriver.Configure first
 * replays a stored, encrypted driver settings blob through Profile. Otherwise it writes candidate
 * paper settings into the driver's buffer, lets the driver validate them, and reads the resulting
 * page back through a device context. DriverPaper decides whether that page matches the design
 * exactly, rotated, or as a larger carrier sheet with the design centered on it. PrintPlan.Build
 * turns the accepted DevicePage into a centered Layout and maps layout corners to device pixels,
 * and the Key methods hash the geometry into Base64 strings.
 */
using System; using System.Collections.Generic; using System.Diagnostics; using System.Drawing; using System.Drawing.Imaging; using System.Drawing.Printing; using System.IO; using System.Text; using System.Globalization; using System.Runtime.InteropServices; using System.Security.Cryptography; using System.Threading; using System.Web.Script.Serialization; using System.Windows.Forms;
namespace JalreLor {
 /// <summary>
 /// All lengths are in centimetres. FromCaps converts device pixels with pixels*2.54/dpi, so 2480
 /// pixels at 600 dpi gives 10.4987 cm. It rejects non-positive sizes or resolutions, negative
 /// offsets, and a printable rectangle that overruns the page by more than 3 pixels; the long casts
 /// keep offset+size from overflowing int. CheckSize allows 0.06 cm per side and ignores rotation,
 /// so callers must pass dimensions in the page's own orientation.
 /// </summary>
 public sealed class DevicePage { public double width; public double height; public double printableX; public double printableY; public double printableWidth; public double printableHeight; public int dpiX; public int dpiY; public int rotation; public string mode = "exact"; public string note = string.Empty; public DevicePage() { } public static DevicePage FromCaps(int pw,int ph,int ox,int oy,int rw,int rh,int dx,int dy) { if(pw<=0||ph<=0||rw<=0||rh<=0||dx<=0||dy<=0||ox<0||oy<0||(long)ox+rw>pw+3L||(long)oy+rh>ph+3L) throw new Exception("Yazıcı geçerli bir basılabilir alan bildirmedi. Baskı gönderilmedi."); return new DevicePage{width=pw*2.54/dx,height=ph*2.54/dy,printableX=ox*2.54/dx,printableY=oy*2.54/dy,printableWidth=rw*2.54/dx,printableHeight=rh*2.54/dy,dpiX=dx,dpiY=dy}; } public void CheckSize(double pw,double ph){ if(Math.Abs(width-pw)>.06||Math.Abs(height-ph)>.06) throw new Exception(string.Format(CultureInfo.InvariantCulture,"Kâğıt ölçüsü uygulanamadı: Miletor {0:0.##} × {1:0.##} cm, sürücü {2:0.##} × {3:0.##} cm bildiriyor. Baskı gönderilmedi. Bu sürücünün listelediği uygun kâğıtlardan birini seçin.",pw,ph,width,height)); }
  /// <summary>
  /// Fit scales a box of aspect ratio width/height to the largest size within cw × ch, then centers
  /// it on the whole physical page, not on the printable area. Example: cw=8, ch=5, ratio=2 gives
  /// w=min(8,10)=8 and h=4, and on a 10 × 6 page x=1, y=1. Unless actualSize is set, the centered
  /// box must lie inside the printable rectangle within 0.01 cm. Key formats every value with four
  /// invariant decimals, so values that differ only beyond the fourth decimal hash the same.
  /// </summary>
  public Layout Fit(double cw,double ch,double ratio,bool actualSize=false){ if(cw<=0||ch<=0||ratio<=0||double.IsNaN(ratio)||double.IsInfinity(ratio)||cw>width+.02||ch>height+.02) throw new Exception("Baskı alanı seçilen kâğıda sığmıyor."); double w=Math.Min(cw,ch*ratio),h=w/ratio,x=(width-w)/2,y=(height-h)/2; if(!actualSize&&(x<printableX-.01||y<printableY-.01||x+w>printableX+printableWidth+.01||y+h>printableY+printableHeight+.01)) throw new Exception("Tasarım yazıcının bildirdiği basılabilir alana sığmıyor. Baskı alanını küçültün veya daha büyük kâğıt seçin. Baskı gönderilmedi."); return new Layout{x=x,y=y,width=w,height=h}; } public string Key(Layout l){ CultureInfo i=CultureInfo.InvariantCulture; string s=string.Join("|",new[]{width.ToString("F4",i),height.ToString("F4",i),printableX.ToString("F4",i),printableY.ToString("F4",i),printableWidth.ToString("F4",i),printableHeight.ToString("F4",i),dpiX.ToString(i),dpiY.ToString(i),l.x.ToString("F4",i),l.y.ToString("F4",i),l.width.ToString("F4",i),l.height.ToString("F4",i)}); using(SHA256 a=SHA256.Create())return Convert.ToBase64String(a.ComputeHash(Encoding.UTF8.GetBytes(s))); } }
 /// <summary>
 /// A rectangle in centimetres, measured from the top-left of the page it was fitted to.
 /// </summary>
 public sealed class Layout { public double x; public double y; public double width; public double height; public Layout() { } }
 /// <summary>
 /// A plan holds the page as the driver reports it (device), the page the design is laid out on
 /// (paper), and the shift from paper to device coordinates. LogicalPage swaps the axes for a
 /// 90-degree rotation, and the new printable top is measured from the old right edge: width 10,
 /// printableX 0.5 and printableWidth 9 give printableY = 10-0.5-9 = 0.5. For rotation 0 the same
 /// instance is returned.
 /// </summary>
 public sealed class PrintPlan { public DevicePage device; public DevicePage paper; public Layout layout; public double offsetX; public double offsetY; public int rotation; public bool actualSize; public PrintPlan() { } public static DevicePage LogicalPage(DevicePage d){ if(d.rotation==0)return d; if(d.rotation!=90)throw new Exception("Desteklenmeyen baskı yönü."); return new DevicePage{width=d.height,height=d.width,printableX=d.printableY,printableY=d.width-d.printableX-d.printableWidth,printableWidth=d.printableHeight,printableHeight=d.printableWidth,dpiX=d.dpiY,dpiY=d.dpiX,mode=d.mode,note=d.note}; }
  /// <summary>
  /// In center-feed mode the pw × ph strip is placed on the larger logical page. Unrotated, it is
  /// centered horizontally and flush at the top; rotated, it is centered vertically and flush at
  /// the left. Its printable area is the carrier's printable rectangle clipped to the strip: with
  /// carrier width 10 and strip width 8, offsetX is 1, and a carrier printableX of 0.3 becomes 0 on
  /// the strip. The layout is fitted to r.paper, which is the strip in that mode.
  /// </summary>
  public static PrintPlan Build(DevicePage device,double pw,double ph,double cw,double ch,double ratio,bool actualSize=false){ DevicePage p=LogicalPage(device); PrintPlan r=new PrintPlan{device=device,paper=p,rotation=device.rotation,actualSize=actualSize}; if(device.mode=="center-feed"){ if(pw>p.width+.02||ph>p.height+.02)throw new Exception("Şerit doğrulanan taşıyıcı sayfaya sığmıyor."); r.offsetX=device.rotation==90?0:(p.width-pw)/2; r.offsetY=device.rotation==90?(p.height-ph)/2:0; double ax=Math.Max(0,p.printableX-r.offsetX),ay=Math.Max(0,p.printableY-r.offsetY),bx=Math.Min(pw,p.printableX+p.printableWidth-r.offsetX),by=Math.Min(ph,p.printableY+p.printableHeight-r.offsetY); r.paper=new DevicePage{width=pw,height=ph,printableX=ax,printableY=ay,printableWidth=bx-ax,printableHeight=by-ay,dpiX=p.dpiX,dpiY=p.dpiY,mode="center-feed",note=device.note}; } else p.CheckSize(pw,ph); r.layout=r.paper.Fit(cw,ch,ratio,actualSize); return r; }
  /// <summary>
  /// Adds the strip offset first. For rotation 90 it then turns logical (x,y) into physical
  /// (device.width - y, x). Finally it converts centimetres to pixels measured from the printable
  /// origin: without rotation, x=1 cm with printableX 0.5 cm at 600 dpi gives 0.5*600/2.54 ≈ 118.1
  /// pixels.
  /// </summary>
  public PointF DevicePoint(double x,double y){ x+=offsetX; y+=offsetY; double dx=rotation==90?device.width-y:x,dy=rotation==90?x:y; return new PointF((float)((dx-device.printableX)*device.dpiX/2.54),(float)((dy-device.printableY)*device.dpiY/2.54)); }
  /// <summary>
  /// Upper-left, upper-right and lower-left corners in that order, which is the three-point form
  /// Graphics.DrawImage accepts; after mapping, the points also carry any 90-degree turn.
  /// </summary>
  public PointF[] Destination(){ return new[]{DevicePoint(layout.x,layout.y),DevicePoint(layout.x+layout.width,layout.y),DevicePoint(layout.x,layout.y+layout.height)}; }
  /// <summary>
  /// Hashes both page keys together with mode, rotation and actualSize, so a change in any of them
  /// gives a different string.
  /// </summary>
  public string Key(){ string s=device.Key(layout)+"|"+paper.Key(layout)+"|"+device.mode+"|"+rotation+"|actualSize="+actualSize; using(SHA256 a=SHA256.Create())return Convert.ToBase64String(a.ComputeHash(Encoding.UTF8.GetBytes(s))); } }
 /// <summary>
 /// AcceptCandidate first accepts a driver page equal to the design in either orientation. Only in
 /// center-feed mode, and only for a candidate other than the design's own sheet, does it then
 /// accept a page matching the candidate's size. Even then, Accept must still fit the design on
 /// that page.
 /// </summary>
 public static class DriverPaper { public static bool Matches(double a,double b){return Math.Abs(a-b)<=.06;} public static bool AcceptCandidate(DevicePage d,double pw,double ph,bool centered,double candidateWidth,double candidateHeight,bool requestedSheet){ if((Matches(d.width,pw)&&Matches(d.height,ph))||(Matches(d.width,ph)&&Matches(d.height,pw)))return Accept(d,pw,ph,false); if(!centered||requestedSheet)return false; bool fallback=(Matches(d.width,candidateWidth)&&Matches(d.height,candidateHeight))||(Matches(d.width,candidateHeight)&&Matches(d.height,candidateWidth)); return fallback&&Accept(d,pw,ph,true); }
  /// <summary>
  /// A true result changes d by setting rotation and mode on it. Exact matches are tried before
  /// rotated ones, and in center-feed mode the unrotated fit is tried first. Example: an 8.5 × 5.4
  /// design on a 5.6 × 9 page fails both exact checks and the unrotated fit. It then fits rotated
  /// (8.5 ≤ 9.02, 5.4 ≤ 5.62), so rotation becomes 90 and mode center-feed.
  /// </summary>
  public static bool Accept(DevicePage d,double pw,double ph,bool centered){ if(Matches(d.width,pw)&&Matches(d.height,ph)){ d.rotation=0;d.mode="exact";return true; } if(Matches(d.width,ph)&&Matches(d.height,pw)){ d.rotation=90;d.mode="exact";return true; } if(!centered)return false; if(pw<=d.width+.02&&ph<=d.height+.02){ d.rotation=0;d.mode="center-feed";return true; } if(pw<=d.height+.02&&ph<=d.width+.02){ d.rotation=90;d.mode="center-feed";return true; } return false; } }
 /// <summary>
 /// The key hashes the printer name, the shorter and longer side to three invariant decimals, and
 /// the feed mode, so a design and its rotated form share one file. Read returns null for a missing
 /// file, one over 2,000,000 bytes, any exception during reading or decryption, or a decrypted size
 /// outside 220..1,048,576. Save creates the folder and overwrites the existing file.
 /// </summary>
 public static class DriverProfiles { public static string Key(string printer,double w,double h,bool center){CultureInfo i=CultureInfo.InvariantCulture;string s=printer+"|"+Math.Min(w,h).ToString("F3",i)+"|"+Math.Max(w,h).ToString("F3",i)+"|"+(center?"center":"exact");using(SHA256 a=SHA256.Create())return BitConverter.ToString(a.ComputeHash(Encoding.UTF8.GetBytes(s))).Replace("-",string.Empty);} static string PathFor(string key){return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"JalreLor","driver-profiles",key+".bin");} public static byte[] Read(string key){try{string p=PathFor(key);if(!File.Exists(p)||new FileInfo(p).Length>2000000)return null;byte[] b=ProtectedData.Unprotect(File.ReadAllBytes(p),null,DataProtectionScope.CurrentUser);return b.Length>=220&&b.Length<=1048576?b:null;}catch{return null;}} public static void Save(string key,byte[] data){string p=PathFor(key);Directory.CreateDirectory(Path.GetDirectoryName(p));File.WriteAllBytes(p,ProtectedData.Protect(data,null,DataProtectionScope.CurrentUser));} }
 /// <summary>
 /// Short's checked cast throws OverflowException for values outside the 16-bit range instead of
 /// truncating them.
 /// </summary>
 public static class NativeDriver { [DllImport("winspool.drv",EntryPoint="OpenPrinterW",CharSet=CharSet.Unicode,SetLastError=true)]static extern bool OpenPrinter(string name,out IntPtr handle,IntPtr defaults);[DllImport("winspool.drv",EntryPoint="ClosePrinter",SetLastError=true)]static extern bool ClosePrinter(IntPtr handle);[DllImport("winspool.drv",EntryPoint="DocumentPropertiesW",CharSet=CharSet.Unicode,SetLastError=true)]static extern int DocumentProperties(IntPtr hwnd,IntPtr printer,string name,IntPtr output,IntPtr input,int mode);[DllImport("kernel32.dll",EntryPoint="GlobalAlloc",SetLastError=true)]static extern IntPtr GlobalAlloc(uint flags,UIntPtr bytes);[DllImport("kernel32.dll",EntryPoint="GlobalLock",SetLastError=true)]static extern IntPtr GlobalLock(IntPtr handle);[DllImport("kernel32.dll",EntryPoint="GlobalUnlock")]static extern bool GlobalUnlock(IntPtr handle);[DllImport("kernel32.dll",EntryPoint="GlobalFree")]static extern IntPtr GlobalFree(IntPtr handle);[DllImport("gdi32.dll",EntryPoint="CreateDCW",CharSet=CharSet.Unicode,SetLastError=true)]static extern IntPtr CreateDC(string driver,string device,string output,IntPtr devmode);[DllImport("gdi32.dll",EntryPoint="DeleteDC")]static extern bool DeleteDC(IntPtr dc);[DllImport("gdi32.dll",EntryPoint="GetDeviceCaps")]static extern int GetDeviceCaps(IntPtr dc,int index); static void Short(IntPtr p,int offset,int value){Marshal.WriteInt16(p,offset,checked((short)value));}
  /// <summary>
  /// Passes eight capability values in FromCaps's parameter order, so FromCaps's range checks apply
  /// to whatever the driver reports.
  /// </summary>
  public static DevicePage Read(IntPtr dc){return DevicePage.FromCaps(GetDeviceCaps(dc,110),GetDeviceCaps(dc,111),GetDeviceCaps(dc,112),GetDeviceCaps(dc,113),GetDeviceCaps(dc,8),GetDeviceCaps(dc,10),GetDeviceCaps(dc,88),GetDeviceCaps(dc,90));}
  /// <summary>
  /// The HDC is released even when FromCaps throws for an invalid page.
  /// </summary>
  public static DevicePage Read(Graphics g){IntPtr dc=g.GetHdc();try{return Read(dc);}finally{g.ReleaseHdc(dc);}}
  /// <summary>
  /// Zero margins with OriginAtMargins off put the drawing origin at the printable area's corner,
  /// which is where DevicePoint measures from.
  /// </summary>
  static void Apply(PrintDocument doc,IntPtr handle){doc.PrinterSettings.SetHdevmode(handle);doc.DefaultPageSettings.SetHdevmode(handle);doc.DefaultPageSettings.Margins=new Margins(0,0,0,0);doc.OriginAtMargins=false;}
  /// <summary>
  /// With prompt false it silently replays the saved blob and returns null on any failure,
  /// including a blob whose length differs from the driver's current settings size. With prompt
  /// true it starts from driver defaults, treats a result other than 1 as cancellation, and
  /// rethrows every failure. The buffer is checked, sent through the driver, given forced values,
  /// and sent through again. The page read back must then pass DriverPaper.Accept before it is
  /// applied to doc. Only the prompted path saves the blob, and only after that acceptance.
  /// </summary>
  public static DevicePage Profile(PrintDocument doc,double pw,double ph,bool centerFeed,bool prompt,IntPtr owner){ string key=DriverProfiles.Key(doc.PrinterSettings.PrinterName,pw,ph,centerFeed);byte[] saved=prompt?null:DriverProfiles.Read(key);if(!prompt&&saved==null)return null;string name=doc.PrinterSettings.PrinterName;IntPtr printerHandle=IntPtr.Zero,hm=IntPtr.Zero,dev=IntPtr.Zero,dc=IntPtr.Zero;try{if(!OpenPrinter(name,out printerHandle,IntPtr.Zero))throw new Exception("Yazıcı sürücüsü açılamadı.");int size=DocumentProperties(owner,printerHandle,name,IntPtr.Zero,IntPtr.Zero,0);if(size<220||size>1048576)throw new Exception("Geçersiz sürücü ayar boyutu.");if(!prompt&&saved.Length!=size)return null;hm=GlobalAlloc(0x42,new UIntPtr((uint)size));if(hm==IntPtr.Zero)throw new Exception("Yazıcı belleği ayrılamadı.");dev=GlobalLock(hm);if(dev==IntPtr.Zero)throw new Exception("Yazıcı ayarları açılamadı.");if(prompt){if(DocumentProperties(owner,printerHandle,name,dev,IntPtr.Zero,2)!=1)throw new Exception("Yazıcı ayarları okunamadı.");}else Marshal.Copy(saved,0,dev,saved.Length);int off=(ushort)Marshal.ReadInt16(dev,68),dsz=(ushort)Marshal.ReadInt16(dev,70);if(off<166||off+dsz>size)throw new Exception("Sürücü ayarı geçersiz veya değişmiş.");int result=DocumentProperties(owner,printerHandle,name,dev,dev,prompt?14:10);if(result!=1){if(prompt)throw new Exception("Yazıcı ayarı kaydedilmedi. İşlem iptal edildi.");return null;}int fields=Marshal.ReadInt32(dev,72)|0x00000010|0x00000100;Marshal.WriteInt32(dev,72,fields);Short(dev,84,100);Short(dev,86,1);if(DocumentProperties(owner,printerHandle,name,dev,dev,10)!=1)throw new Exception("Yazıcı kaydedilen ayarı kabul etmedi.");dc=CreateDC("WINSPOOL",name,null,dev);if(dc==IntPtr.Zero)throw new Exception("Yazıcı kâğıt bilgisi okunamadı.");DevicePage actual=Read(dc);DeleteDC(dc);dc=IntPtr.Zero;if(!DriverPaper.Accept(actual,pw,ph,centerFeed))throw new Exception("Seçilen sürücü kâğıdı "+pw+" × "+ph+" cm tasarımla uyuşmuyor. Bu ölçüyü destekleyen kâğıdı seçin; gerekirse ortadan besleme tercihini kontrol edin.");Apply(doc,hm);if(prompt){byte[] data=new byte[size];Marshal.Copy(dev,data,0,size);DriverProfiles.Save(key,data);}actual.note="Bu yazıcı ve kâğıt için kaydedilen sürücü profili doğrulandı.";return actual;}catch{if(prompt)throw;return null;}finally{if(dc!=IntPtr.Zero)DeleteDC(dc);if(dev!=IntPtr.Zero)GlobalUnlock(hm);if(hm!=IntPtr.Zero)GlobalFree(hm);if(printerHandle!=IntPtr.Zero)ClosePrinter(printerHandle);}}
  /// <summary>
  /// Saves the locked buffer under the same key Profile reads and swallows every exception, so a
  /// failed save does not undo a page already accepted.
  /// </summary>
  static void Remember(PrintDocument doc,IntPtr ptr,int bytes,double pw,double ph,bool centerFeed){try{byte[] data=new byte[bytes];Marshal.Copy(ptr,data,0,bytes);DriverProfiles.Save(DriverProfiles.Key(doc.PrinterSettings.PrinterName,pw,ph,centerFeed),data);}catch{}}
  /// <summary>
  /// Runs the search only when no saved profile replays. The first candidate is the design in
  /// hundredths of an inch, narrow side first: 5.4 × 8.56 cm gives cw=round(212.6)=213 and
  /// ch=round(337.0)=337. In center-feed mode it adds up to five listed sizes that are at least as
  /// large within 2 units. It then adds a carrier of the default page's width when that width
  /// exceeds the design's narrow side by more than 0.06 cm.
  /// </summary>
  public static DevicePage Configure(PrintDocument doc,double pw,double ph,bool centerFeed=false){DevicePage saved=Profile(doc,pw,ph,centerFeed,false,IntPtr.Zero);if(saved!=null)return saved;string name=doc.PrinterSettings.PrinterName;IntPtr printerHandle=IntPtr.Zero,hm=IntPtr.Zero,dev=IntPtr.Zero,dc=IntPtr.Zero;if(!OpenPrinter(name,out printerHandle,IntPtr.Zero))throw new Exception("Yazıcı sürücüsü açılamadı.");DevicePage found=null;string reason=string.Empty;try{int size=DocumentProperties(IntPtr.Zero,printerHandle,name,IntPtr.Zero,IntPtr.Zero,0);if(size<220||size>1048576)throw new Exception("Yazıcı sürücüsü geçerli ayar verisi sağlamadı.");hm=GlobalAlloc(0x42,new UIntPtr((uint)size));if(hm==IntPtr.Zero)throw new Exception("Yazıcı ayar belleği ayrılamadı.");dev=GlobalLock(hm);if(dev==IntPtr.Zero)throw new Exception("Yazıcı ayarlarına erişilemedi.");var candidates=new List<PaperSize>();int cw=(int)Math.Round(Math.Min(pw,ph)/2.54*100),ch=(int)Math.Round(Math.Max(pw,ph)/2.54*100);candidates.Add(new PaperSize("Miletor",cw,ch));if(centerFeed){foreach(PaperSize p in doc.PrinterSettings.PaperSizes){int a=Math.Min(p.Width,p.Height),b=Math.Max(p.Width,p.Height);if(a>=cw-2&&b>=ch-2&&a>0&&b>0&&candidates.Count<6)candidates.Add(p);}if(DocumentProperties(IntPtr.Zero,printerHandle,name,dev,IntPtr.Zero,2)==1){dc=CreateDC("WINSPOOL",name,null,dev);if(dc!=IntPtr.Zero){try{var defaults=Read(dc);double real=Math.Max(Math.Min(pw,ph),Math.Min(defaults.width,defaults.height));if(real>Math.Min(pw,ph)+.06)candidates.Add(new PaperSize("Miletor Carrier",(int)Math.Round(real/2.54*100),ch));}finally{DeleteDC(dc);dc=IntPtr.Zero;}}}}
 // Each candidate is tried with duplex values 1 and 2 and four plans. Plan 0 writes a RawKind,
 // plan 1 an explicit size, plan 2 a form name, and plan 3 both name and size. The first candidate
 // plans with the exact design size, and the carrier keeps the design's length, so inch rounding
 // does not enter the later check. PaperForms.Ensure runs once per candidate, and plans 2 and 3
 // are skipped when it returns no name. Plan 0 is skipped when no listed size matches within 2
 // units.
 foreach(PaperSize candidate in candidates){double planW=Math.Min(candidate.Width,candidate.Height)*2.54/100,planH=Math.Max(candidate.Width,candidate.Height)*2.54/100;if(ReferenceEquals(candidate,candidates[0])){planW=Math.Min(pw,ph);planH=Math.Max(pw,ph);}if(candidate.PaperName=="Miletor Carrier")planH=Math.Max(pw,ph);string paperName=null;bool paperCreated=false;for(int duplex=1;duplex<=2;duplex++)for(int plan=0;plan<4;plan++){if(plan>=2&&!paperCreated){paperName=PaperForms.Ensure(name,planW,planH,out reason);paperCreated=true;}if(plan>=2&&string.IsNullOrEmpty(paperName))continue;PaperSize kind=candidate.RawKind>0?candidate:null;if(kind==null)foreach(PaperSize p in doc.PrinterSettings.PaperSizes)if(Math.Abs(Math.Min(p.Width,p.Height)-candidate.Width)<=2&&Math.Abs(Math.Max(p.Width,p.Height)-candidate.Height)<=2){kind=p;break;}if(plan==0&&(kind==null||kind.RawKind<=0))continue;if(DocumentProperties(IntPtr.Zero,printerHandle,name,dev,IntPtr.Zero,2)!=1)throw new Exception("Yazıcı varsayılanları okunamadı.");
   // Each attempt reloads the driver defaults, so nothing from a rejected attempt carries over. It
   // repeats the header-bounds check from Profile and clears four field bits before setting the
   // ones this attempt needs.
   int off=(ushort)Marshal.ReadInt16(dev,68),dsz=(ushort)Marshal.ReadInt16(dev,70);if(off<166||off+dsz>size)throw new Exception("Desteklenmeyen Windows sürücü ayarı.");int fields=Marshal.ReadInt32(dev,72);fields&=~(0x2|0x4|0x8|0x00010000);fields|=0x0000001|0x00000010|0x00000100|0x00000800|0x00001000;
   // The value at offset 92 is 2 only when the printer reports color support.
   Short(dev,76,duplex);Short(dev,84,100);Short(dev,86,1);Short(dev,92,doc.PrinterSettings.SupportsColor?2:1);Short(dev,94,1);
   // Clears the three size fields and the 64-byte name area, so each plan carries only the
   // selector it sets.
   Short(dev,78,0);Short(dev,80,0);Short(dev,82,0);for(int q=0;q<64;q++)Marshal.WriteByte(dev,102+q,0);
   if(plan==0){fields|=0x2;Short(dev,78,kind.RawKind);}
   // Sizes are written in tenths of a millimetre, length before width, so an 8.56 cm side becomes
   // 856. A side above 3276.7 cm makes Short throw.
   if(plan==1||plan==3){fields|=0x4|0x8;Short(dev,80,(int)Math.Round(planH*100));Short(dev,82,(int)Math.Round(planW*100));}
   // Cutting the name to 31 characters uses 62 bytes, so the zeroed buffer still leaves a
   // terminating zero inside the 64-byte area.
   if(plan>=2){fields|=0x00010000;string n=paperName.Length>31?paperName.Substring(0,31):paperName;byte[] bytes=Encoding.Unicode.GetBytes(n);Marshal.Copy(bytes,0,IntPtr.Add(dev,102),bytes.Length);}
   Marshal.WriteInt32(dev,72,fields);
   // A plan the driver refuses is skipped, and the next attempt starts again from reloaded
   // defaults.
   if(DocumentProperties(IntPtr.Zero,printerHandle,name,dev,dev,10)!=1)continue;
   dc=CreateDC("WINSPOOL",name,null,dev);
   if(dc==IntPtr.Zero)continue;
   // found keeps the last page read, even a rejected one, so the final error can quote what the
   // driver produced.
   try{found=Read(dc);}finally{DeleteDC(dc);dc=IntPtr.Zero;}
   // On acceptance the live handle goes to doc and the buffer is saved under the profile key, so a
   // later Configure with the same key can replay it through Profile. The note reports the
   // physical size and the rotation Accept chose.
   if(DriverPaper.AcceptCandidate(found,pw,ph,centerFeed,planW,planH,ReferenceEquals(candidate,candidates[0]))){Apply(doc,hm);Remember(doc,dev,size,pw,ph,centerFeed);found.note="Sürücü ölçüsü doğrulandı. Fiziksel kâğıt: "+found.width.ToString("0.##",CultureInfo.InvariantCulture)+" × "+found.height.ToString("0.##",CultureInfo.InvariantCulture)+" cm; tasarım dönüşü: "+found.rotation+" derece.";return found;} }
  // When every plan for the design's own size fails in center-feed mode, the driver's defaults,
  // with only a few values forced, are tried as a carrier before the listed candidates. The design
  // must fit on that page under centered Accept.
  if(centerFeed&&ReferenceEquals(candidate,candidates[0])){if(DocumentProperties(IntPtr.Zero,printerHandle,name,dev,IntPtr.Zero,2)!=1)throw new Exception("Temiz yazıcı ayarı okunamadı.");int off=(ushort)Marshal.ReadInt16(dev,68),dsz=(ushort)Marshal.ReadInt16(dev,70);if(off<166||off+dsz>size)throw new Exception("Geçersiz temiz sürücü ayarı.");int fields=Marshal.ReadInt32(dev,72)|1|0x00000010|0x00000100|0x00001000;Marshal.WriteInt32(dev,72,fields);Short(dev,76,1);Short(dev,84,100);Short(dev,86,1);Short(dev,94,1);if(DocumentProperties(IntPtr.Zero,printerHandle,name,dev,dev,10)==1){dc=CreateDC("WINSPOOL",name,null,dev);if(dc!=IntPtr.Zero){try{found=Read(dc);}finally{DeleteDC(dc);dc=IntPtr.Zero;}if(DriverPaper.Accept(found,pw,ph,true)){Apply(doc,hm);Remember(doc,dev,size,pw,ph,centerFeed);found.note="Uyumlu baskı: sürücünün temiz varsayılan kâğıt ayarı kullanıldı. Reddedilen özel ölçü ayarı kullanılmadı.";return found;}}}}
 }
 // Reached only after every candidate failed. When a page was read, the error quotes the last
 // reported size and the latest reason from PaperForms.Ensure.
 if(found!=null)throw new Exception(string.Format(CultureInfo.InvariantCulture,"Özel kâğıt sürücüde seçilemedi: istenen {0:0.##} × {1:0.##} cm, sürücü {2:0.##} × {3:0.##} cm. Baskı yok. {4} Kart tepside ortadaysa 'Ortadan beslenen kart' seçeneğini kullanabilirsiniz.",pw,ph,found.width,found.height,reason));
 // Reached when no attempt got as far as reading a page from a device context.
 throw new Exception("Sürücü kâğıt ayarını kabul etmedi. "+reason);
 }finally{if(dc!=IntPtr.Zero)DeleteDC(dc);if(dev!=IntPtr.Zero)GlobalUnlock(hm);if(hm!=IntPtr.Zero)GlobalFree(hm);if(printerHandle!=IntPtr.Zero)ClosePrinter(printerHandle);} }
 }
}
