using System;
using System.Linq;
using System.Text;
using System.Web;
using System.Net.Mail;
using System.IO;
using System.Data;
using System.Security.Cryptography;
using ZipBotDll;
using System.Security.Cryptography.X509Certificates;
using EncryptionUtils;
using System.Web.UI;

namespace MainLibrary
{
  public class GlobalPage : Page
  {
      protected string redirectTo = "";

      public void Page_Error(object sender, EventArgs e)
      {
          try
          {
                    string from = Session["emailfrom"].ToString();
                    string to = Session["erroremail"].ToString();
                    string subject = "Web App error: ";
                    string message = "Error Time: " + DateTime.Now + "<br>" + Environment.NewLine;
                    
                    //Display all session level variables holding state of the application
                    message+="Session Data:<br/><br/>" + Environment.NewLine + Environment.NewLine;
                    for(int i = 0; i < Session.Count; i++)
                    {
                        String k = Session.Keys[i];

                        if (k.ToLower().Trim() != "connstr" && k.ToLower().Trim() != "imppassword" &&
                            k.ToLower().Trim() != "password" && Session[i] != null)
                        {
                            String v = Session[i].ToString();
                            message+=k + " = " + v + "<br/>" + Environment.NewLine;
                        }
                    }

                    Exception exc = Server.GetLastError().GetBaseException();

                    String urlStr = Request.Url.ToString();
                    message += urlStr + Environment.NewLine;
                    subject += urlStr;
                    
                    message += exc.Message + Environment.NewLine;
                    message += exc.StackTrace + Environment.NewLine;
                    Session["lasterrormsg"] = message;

                    try
                    {
                        Utility.Email(from, to, message, subject, Session["mailserver"].ToString());
                        Server.ClearError();
                    }
                    catch
                    {
                        try
                        {
                            if (Session["mailserver"] != null)
                                Utility.Email(from, to, message, subject, Session["mailserver"].ToString());
                            Server.ClearError();
                        }
                        catch(Exception ex)
                        {
                            throw ex;
                        }
                    }

                    string filename = "c:\\temp\\global_page_error.txt";
                    FileInfo f = new FileInfo(filename);
                    StreamWriter sw = null;
                    try
                    {
                        if (f.Exists)
                        {
                            if (f.Length >= 1000000)
                                sw = new StreamWriter(filename, false);
                            else
                                sw = new StreamWriter(filename, true);
                        }
                        else
                        {
                            sw = new StreamWriter(filename, true);
                        }

                        sw.WriteLine(DateTime.Now + "--------------------------------------------<<<<");
                        sw.WriteLine(message);
                        sw.Close();
                    }
                    catch
                    {
                        try
                        {
                            sw.Close();
                        }
                        catch { }
                    }
          }
          catch(Exception mex)
          {
              string logFile = "c:\\temp\\global_page_error.txt";
              FileInfo finfo = new FileInfo(logFile);
              StreamWriter writer = null;

              try
              {
                  if (finfo.Exists)
                  {
                      if (finfo.Length >= 1000000)
                          writer = new StreamWriter(logFile, false);
                      else
                          writer = new StreamWriter(logFile, true);
                  }
                  else
                  {
                      writer = new StreamWriter(logFile, true);
                  }

                  writer.WriteLine(DateTime.Now + " Method Exception--------------------------------------------<<<<");
                  writer.WriteLine(mex.Message);
                  writer.WriteLine(mex.StackTrace);
                  writer.WriteLine(DateTime.Now + " Inner Exception--------------------------------------------<<<<");
                  writer.WriteLine(mex.InnerException.Message);
                  writer.WriteLine(mex.InnerException.StackTrace);
                  writer.Close();
              }
              catch
              {
                  try
                  {
                      writer.Close();
                  }
                  catch { }
              }
          }

         
          if (redirectTo == "")
              Response.Redirect(".\\" + "error.aspx");
          else
              Response.Redirect(".\\" + redirectTo);
      }
  }

  [Serializable]
  public class ZipBotInterface
  {
      public ZipBotDll.ZipBotLib zipBotLib;

      public ZipBotInterface(string destDir)
      {
          zipBotLib = new ZipBotDll.ZipBotLib();
          zipBotLib.replaceDir = destDir;
      }
  }

  [Serializable]
  public class FileSearchData
  {
      public long dirCount;
      public long fileCount;
      public long totalFileSize;
  }

  [Serializable]
  public class CsAesLib
  {
      public static int BUFLEN = 1024;
      public RijndaelManaged codec;
      public ICryptoTransform ecipher, dcipher;
      public byte[] buf;

      public CryptoStream cryptoStream;
      public int numReadEnc;
      public int numReadDec;
      public long numReadTotal;
      private Stream inStrm, outStrm;

      // placeholder key; replace with the deployment key
      private static byte[] key = new byte[] {
            0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,
            0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00
      };
      public static byte[] getDefaultKey()
      {
          return(key);
      }

      public CsAesLib(byte[] encryptionKey)
      {
            codec = new RijndaelManaged();
            codec.KeySize = 128;
            codec.Mode = CipherMode.ECB;
            codec.Padding = PaddingMode.ISO10126;
            codec.Key = encryptionKey;
            codec.IV = encryptionKey;

            ecipher = codec.CreateEncryptor();
            dcipher = codec.CreateDecryptor();

            buf = new byte[BUFLEN];
      }

      public void setStreams(Stream inStrm, Stream outStrm)
      {
          this.inStrm = inStrm;
          this.outStrm = outStrm;
      }

      public  void encryptStart()
      {
          cryptoStream = new CryptoStream(outStrm, ecipher, CryptoStreamMode.Write);
          numReadEnc = 0;
          numReadTotal = 0;
      }

      public int encryptStep()
      {
          if((numReadEnc = inStrm.Read(buf, 0, BUFLEN)) > 0)
          {
              numReadTotal+=numReadEnc;
              cryptoStream.Write(buf, 0, numReadEnc);
          }

          return(numReadEnc);
      }

      public void encryptEnd()
      {
          cryptoStream.Close();
      }

      public void encrypt(Stream inStrm, Stream outStrm)
      {
          cryptoStream = new CryptoStream(outStrm, ecipher, CryptoStreamMode.Write);
          numReadEnc = 0;
          while((numReadEnc = inStrm.Read(buf, 0, BUFLEN)) > 0)
          {
              cryptoStream.Write(buf, 0, numReadEnc);
          }

          cryptoStream.Close();
      }

      public void decrypt(Stream inStrm, Stream outStrm)
      {
          cryptoStream = new CryptoStream(outStrm, dcipher, CryptoStreamMode.Write);
          numReadDec = 0;
          while((numReadDec = inStrm.Read(buf, 0, BUFLEN)) > 0)
          {
              cryptoStream.Write(buf, 0, numReadDec);
          }

          cryptoStream.Close();
      }
  }

  [Serializable]
  public class EncryptionUtils
  {
      public global::EncryptionUtils.RijndaelEnhanced a, b, c, d, e, f, g, h, i;
      public global::EncryptionUtils.BlackBox bb;

      public EncryptionUtils()
      {
          a = new global::EncryptionUtils.RijndaelEnhanced(
                      "PASSPHRASE_PLACEHOLDER_A",
                      "IVPLACEHOLDER000_A",
                      global::EncryptionUtils.RijndaelEnhanced.MIN_ALLOWED_SALT_LEN, 25, 256);

          b = new global::EncryptionUtils.RijndaelEnhanced(
                      "PASSPHRASE_PLACEHOLDER_B",
                      "IVPLACEHOLDER000_B",
                      global::EncryptionUtils.RijndaelEnhanced.MIN_ALLOWED_SALT_LEN, 25, 256);

          c = new global::EncryptionUtils.RijndaelEnhanced(
                      "PASSPHRASE_PLACEHOLDER_C",
                      "IVPLACEHOLDER000_C",
                      global::EncryptionUtils.RijndaelEnhanced.MIN_ALLOWED_SALT_LEN, 25, 256);

          d = new global::EncryptionUtils.RijndaelEnhanced(
                      "PASSPHRASE_PLACEHOLDER_D",
                      "IVPLACEHOLDER000_D",
                      global::EncryptionUtils.RijndaelEnhanced.MIN_ALLOWED_SALT_LEN, 25, 256);

          e = new global::EncryptionUtils.RijndaelEnhanced(
                      "PASSPHRASE_PLACEHOLDER_E",
                      "IVPLACEHOLDER000_E",
                      global::EncryptionUtils.RijndaelEnhanced.MIN_ALLOWED_SALT_LEN, 25, 256);

          f = new global::EncryptionUtils.RijndaelEnhanced(
                      "PASSPHRASE_PLACEHOLDER_F",
                      "IVPLACEHOLDER000_F",
                      global::EncryptionUtils.RijndaelEnhanced.MIN_ALLOWED_SALT_LEN, 25, 256);

          g = new global::EncryptionUtils.RijndaelEnhanced(
                      "PASSPHRASE_PLACEHOLDER_G",
                      "IVPLACEHOLDER000_G",
                      global::EncryptionUtils.RijndaelEnhanced.MIN_ALLOWED_SALT_LEN, 25, 256);

          h = new global::EncryptionUtils.RijndaelEnhanced(
                      "PASSPHRASE_PLACEHOLDER_H",
                      "IVPLACEHOLDER000_H",
                      global::EncryptionUtils.RijndaelEnhanced.MIN_ALLOWED_SALT_LEN, 25, 256);

          i = new global::EncryptionUtils.RijndaelEnhanced(
                      "PASSPHRASE_PLACEHOLDER_I",
                      "IVPLACEHOLDER000_I",
                      global::EncryptionUtils.RijndaelEnhanced.MIN_ALLOWED_SALT_LEN, 25, 256);

          bb = new global::EncryptionUtils.BlackBox(34499, 74383, 2566139117, 4621, 97177081);
      }

      public string EncodeStringB(string s)
      {
          return (EncodeStringX(s, b));
      }

      public string EncodeStringX(string s, global::EncryptionUtils.RijndaelEnhanced x)
      {
          byte[] arr = null;
          byte[] earr = null;

          string clnStr = Utility.Clean(s);
          arr = StrToByteArray(clnStr);

          earr = x.encode(arr);
          while (earr.Length >= 255)
              earr = x.encode(arr);

          return (ByteArrayToStr(earr));
      }

      public string EncodeUrlEncodedStringB(string s)
      {
          return(EncodeUrlEncodedStringX(s, b));
      }

      public string EncodeUrlEncodedStringX(string s, global::EncryptionUtils.RijndaelEnhanced x)
      {
          byte[] arr = null;
          byte[] earr = null;
          string encoded = "";
          bool retry = true;

          arr = StrToByteArray(s);
          while (retry || encoded.Length > 255)
          {
              earr = x.encode(arr);
              encoded = ByteArrayToStr(earr);
              encoded = HttpUtility.UrlEncode(encoded);

              try
              {
                  DecodeUrlEncodedStringX(encoded, x);
                  retry = false;
              }
              catch
              {
                  retry = true;
              }
          }

          return (encoded);
      }

      public string DecodeUrlEncodedStringB(string s)
      {
          return (ByteArrayToStr(b.decode(StrToByteArray(HttpUtility.UrlDecode(s)))));
      }

      public string DecodeStringB(string s)
      {
          return (ByteArrayToStr(b.decode(StrToByteArray(s))));
      }

      public string DecodeUrlEncodedStringX(string s, global::EncryptionUtils.RijndaelEnhanced x)
      {
          return (ByteArrayToStr(x.decode(StrToByteArray(HttpUtility.UrlDecode(s)))));
      }

      public string DecodeStringX(string s, global::EncryptionUtils.RijndaelEnhanced x)
      {
          return (ByteArrayToStr(x.decode(StrToByteArray(s))));
      }

      public byte[] StrToByteArray(string str)
      {
          byte[] b = new byte[str.Length];
          char[] carr = str.ToCharArray();

          for (int i = 0; i < b.Length; i++)
              b[i] = Convert.ToByte(carr[i]);

          return (b);
      }

      public string ByteArrayToStr(byte[] b)
      {
          string str = "";
          for (int i = 0; i < b.Length; i++)
              str += Convert.ToChar(b[i]);

          return (str);
      }

      public String Base64Decode(String data)
      {
          System.Text.UTF8Encoding encoder = new System.Text.UTF8Encoding();
          Decoder utf8Decode = encoder.GetDecoder();

          byte[] todecode_byte = Convert.FromBase64String(data);
          int charCount = utf8Decode.GetCharCount(todecode_byte, 0, todecode_byte.Length);
          char[] decoded_char = new char[charCount];
          utf8Decode.GetChars(todecode_byte, 0, todecode_byte.Length, decoded_char, 0);
          String result = new String(decoded_char);

          return (result);
      }

      public string Base64Encode(string data)
      {
          byte[] encbuff = System.Text.Encoding.UTF8.GetBytes(data);
          
          string csResult = Convert.ToBase64String(encbuff);

          return(csResult);
      }
  }

}
