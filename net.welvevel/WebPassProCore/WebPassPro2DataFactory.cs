/*
 * Builds a Profile from nine answer strings: a weighted checksum of their combined text, and a
 * 128-character data block made by character substitution. CreateWebPassProData joins the answers
 * twice in two orders and lowercases the result. translateOne rewrites the first half and
 * translateTwo the second half into one array, each using index parity to pick between
 * simpleConvOne and simpleConvTwo. The translated array is then sampled from both ends into the
 * fixed-size profile data. All members are static and keep no state between calls.
 */
using System;
using net.welvevel.DataStore;
namespace net.welvevel.WebPassProCore {
public class WebPassPro2DataFactory {
  /// <summary>
  /// Fills data[start..stop) from src at the same indices. Each char is cut to its low byte and
  /// shifted by its index into ch2. If ch2 is a digit or lowercase letter, ch2 is substituted;
  /// otherwise the original char is. Even indices use simpleConvOne and odd ones simpleConvTwo. At
  /// index 1, 'a' (97) shifts to 'b' and maps through simpleConvTwo to 'c'. 'z' shifts to '{', so
  /// the original 'z' is mapped instead.
  /// </summary>
  private static char[] translateOne(String src, int start, int stop, char[] data) {
    char[] c = src.ToCharArray();
    byte b;
    char ch2;
    int i = 0;
    for (int x = start; x < stop; x++) {
      b = (byte)c[x];
      ch2 = (char)(b + x);
      if (i >= 10)
        i = 0;
      if ((x % 2) == 0) {
        if (Char.IsDigit(ch2) || (Char.IsLetter(ch2) && Char.IsLower(ch2))) {
          data[x] = simpleConvOne(ch2);
        }
        else {
          data[x] = simpleConvOne(c[x]);
        }
      }
      else {
        if (Char.IsDigit(ch2) || (Char.IsLetter(ch2) && Char.IsLower(ch2))) {
          data[x] = simpleConvTwo(ch2);
        }
        else {
          data[x] = simpleConvTwo(c[x]);
        }
      }
    }
    return data;
  }
  /// <summary>
  /// Same as translateOne but with the tables swapped by parity, so even indices use simpleConvTwo.
  /// i stays 0, so ch2 is just the low byte of c[x]. For ASCII both branches get the same char,
  /// while U+0161 has low byte 0x61 and is mapped as 'a'.
  /// </summary>
  private static char[] translateTwo(String src, int start, int stop, char[] data) {
    char[] c = src.ToCharArray();
    byte b;
    char ch2;
    int i = 0;
    for (int x = start; x < stop; x++) {
      b = (byte)c[x];
      ch2 = (char)(b + i);
      if (i >= 10)
        i = 0;
      if ((x % 2) == 0) {
        if (Char.IsDigit(ch2) || (Char.IsLetter(ch2) && Char.IsLower(ch2))) {
          data[x] = simpleConvTwo(ch2);
        }
        else {
          data[x] = simpleConvTwo(c[x]);
        }
      }
      else {
        if (Char.IsDigit(ch2) || (Char.IsLetter(ch2) && Char.IsLower(ch2))) {
          data[x] = simpleConvOne(ch2);
        }
        else {
          data[x] = simpleConvOne(c[x]);
        }
      }
    }
    return data;
  }
  /// <summary>
  /// Maps digits, lowercase letters and a few punctuation marks to single characters, and returns
  /// 'z' for anything else, such as '-' or uppercase letters. Several inputs share an output ('0',
  /// 'c', 'l' and 't' all give '2'), so the mapping cannot be reversed.
  /// </summary>
  private static char simpleConvOne(char c) {
    char ret = 'z';
		switch(c){

			case '0':{
				ret = '2';
				break;
			}
			case '1':{
				ret = '4';
				break;
			}
			case '2':{
				ret = 'm';
				break;
			}
			case '3':{
				ret = 'C';
				break;
			}
			case '4':{
				ret = '6';
				break;
			}
			case '5':{
				ret = '7';
				break;
			}
			case '6':{
				ret = '8';
				break;
			}
			case '7':{
				ret = 'Q';
				break;
			}
			case '8':{
				ret = '9';
				break;
			}
			case '9':{
				ret = 'E';
				break;
			}
			case 'a':{
				ret = 'C';
				break;
			}
			case 'b':{
				ret = '6';
				break;
			}
			case 'c':{
				ret = '2';
				break;
			}
			case 'd':{
				ret = '1';
				break;
			}
			case 'e':{
				ret = 'N';
				break;
			}
			case 'f':{
				ret = '7';
				break;
			}
			case 'g':{
				ret = 'd';
				break;
			}
			case 'h':{
				ret = '3';
				break;
			}
			case 'i':{
				ret = 'R';
				break;
			}
			case 'j':{
				ret = '4';
				break;
			}
			case 'k':{
				ret = 'g';
				break;
			}
			case 'l':{
				ret = '2';
				break;
			}
			case 'm':{
				ret = 'Y';
				break;
			}
			case 'n':{
				ret = 'g';
				break;
			}
			case 'o':{
				ret = 'T';
				break;
			}
			case 'p':{
				ret = '3';
				break;
			}
			case 'q':{
				ret = '6';
				break;
			}
			case 'r':{
				ret = 'o';
				break;
			}
			case 's':{
				ret = 'l';
				break;
			}
			case 't':{
				ret = '2';
				break;
			}
			case 'u':{
				ret = '8';
				break;
			}
			case 'v':{
				ret = 'q';
				break;
			}
			case 'w':{
				ret = 'p';
				break;
			}
			case 'x':{
				ret = 's';
				break;
			}
			case 'y':{
				ret = 'b';
				break;
			}
			case 'z':{
				ret = '7';
				break;
			}
			case ' ':{
				ret = 'm';
				break;
			}
			case '_':{
				ret = 'I';
				break;
			}
			case '@':{
				ret = '6';
				break;
			}
			case '.':{
				ret = 'H';
				break;
			}
			case ',':{
				ret = 'k';
				break;
			}
			case '/':{
				ret = 'R';
				break;
			}
			case '=':{
				ret = '1';
				break;
			}
			case '|':{
				ret = '7';
				break;
			}
			case '\\':{
				ret = '3';
				break;
			}
			case '!':{
				ret = 'p';
				break;
			}
			case ':':{
				ret = 'a';
				break;
			}

		}
		return ret;
	}
	/// <summary>
	/// Covers the same input set as simpleConvOne with different outputs; unmapped characters
	/// return '3', as do '8', 'j' and 'z'.
	/// </summary>
	private static char simpleConvTwo(char c){
    char ret = '3';
		switch(c){

			case '0':{
				ret = '5';
				break;
			}
			case '1':{
				ret = '2';
				break;
			}
			case '2':{
				ret = 'T';
				break;
			}
			case '3':{
				ret = 'J';
				break;
			}
			case '4':{
				ret = '0';
				break;
			}
			case '5':{
				ret = '7';
				break;
			}
			case '6':{
				ret = 'z';
				break;
			}
			case '7':{
				ret = 'A';
				break;
			}
			case '8':{
				ret = '3';
				break;
			}
			case '9':{
				ret = 'e';
				break;
			}
			case 'a':{
				ret = '9';
				break;
			}
			case 'b':{
				ret = 'c';
				break;
			}
			case 'c':{
				ret = '6';
				break;
			}
			case 'd':{
				ret = 'b';
				break;
			}
			case 'e':{
				ret = 'p';
				break;
			}
			case 'f':{
				ret = 'F';
				break;
			}
			case 'g':{
				ret = '1';
				break;
			}
			case 'h':{
				ret = 'Z';
				break;
			}
			case 'i':{
				ret = 'O';
				break;
			}
			case 'j':{
				ret = '3';
				break;
			}
			case 'k':{
				ret = 'h';
				break;
			}
			case 'l':{
				ret = '5';
				break;
			}
			case 'm':{
				ret = 'u';
				break;
			}
			case 'n':{
				ret = '2';
				break;
			}
			case 'o':{
				ret = 'W';
				break;
			}
			case 'p':{
				ret = 'w';
				break;
			}
			case 'q':{
				ret = 'u';
				break;
			}
			case 'r':{
				ret = '6';
				break;
			}
			case 's':{
				ret = 'n';
				break;
			}
			case 't':{
				ret = '4';
				break;
			}
			case 'u':{
				ret = 's';
				break;
			}
			case 'v':{
				ret = 'e';
				break;
			}
			case 'w':{
				ret = 'Y';
				break;
			}
			case 'x':{
				ret = '8';
				break;
			}
			case 'y':{
				ret = 'O';
				break;
			}
			case 'z':{
				ret = '3';
				break;
			}
			case ' ':{
				ret = 'L';
				break;
			}
			case '_':{
				ret = 'd';
				break;
			}
			case '@':{
				ret = '9';
				break;
			}
			case '.':{
				ret = '7';
				break;
			}
			case ',':{
				ret = '4';
				break;
			}
			case '/':{
				ret = 'v';
				break;
			}
			case '=':{
				ret = '0';
				break;
			}
			case '|':{
				ret = '9';
				break;
			}
			case '\\':{
				ret = '1';
				break;
			}
			case '!':{
				ret = 'A';
				break;
			}
			case ':':{
				ret = 'e';
				break;
			}

		}
		return ret;
	}

  public static Profile CreateWebPassProData(String FavoriteColor,
															 String FirstLoveName,
															 String FavoriteRelative,
															 String FirstBestFriendName,
															 String FavoriteIcreamFlavor,
															 String FirstKnownPetsName,
															 String FourDigitNumber,
															 String FirstKnownPhoneNumber,
															 String FavoriteTeacherName){
			// String concatenation treats a null answer as empty.
			Profile p = new Profile();
			String str = FavoriteColor +
							 FirstLoveName +
							 FavoriteRelative +
							 FirstBestFriendName +
							 FavoriteIcreamFlavor +
							 FirstKnownPetsName +
							 FourDigitNumber +
							 FirstKnownPhoneNumber +
							 FavoriteTeacherName;
			// The answers are appended again in a different order, so str is twice their combined
			// length and always even. With 40 characters of answers, str has 80 and is translated
			// as 0–39 and 40–79.
			str = str + FirstBestFriendName + FavoriteRelative + FavoriteIcreamFlavor +
			FirstKnownPetsName + FourDigitNumber + FirstKnownPhoneNumber + FavoriteTeacherName +
			FirstLoveName + FavoriteColor;
			str = str.ToLower();
			char[] cArray = str.ToCharArray();
			int checkSum = 0;
			int i = 0;
			while (i < cArray.Length) {
				// Each character code is weighted by 0x1d6b plus 0x141 per position. 'a' at index
				// 0 adds 7531 × 97 = 730507, and 'b' at index 1 adds 7852 × 98 = 769496. In the
				// default unchecked context the sum wraps on Int32 overflow, which long inputs
				// reach.
				checkSum += (0x1d6b + (i * 0x141)) * cArray[i];
				i++;
			}
			p.SetCheckSum(checkSum);
			char[] data = new char[str.Length];
			data = translateOne(str, 0, str.Length / 2, data);
			data = translateTwo(str, str.Length / 2, str.Length, data);
			// front moves forward and wraps to 0, while back moves backward and resets to the last
			// index on reaching 0, so data[0] is only ever read through front. If every answer is
			// empty, data is empty and the first read from the back throws
			// IndexOutOfRangeException.
			int front = 0;
			int back = data.Length - 1;
			char[] profileData = new char[128];
				i = 0;
				// Each slot reads from front or back by the first rule that matches. Slots 1 and 2
				// read from front, multiples of 3 or 4 from back, multiples of 5 from front,
				// multiples of 7 from back, and all others from back. So slot 0 takes the last
				// element, slots 1, 2, 5 and 10 take data[0] to data[3], and slots 3, 4 and 6 to 9
				// continue backward.
				while (i < profileData.Length) {
					if (i == 1) {
						profileData[i] = data[front];
						front++;
						if (front >= data.Length) {
							front = 0;
						}	
					}
					else if (i == 2)
					{
						profileData[i] = data[front];
						front++;
						if (front >= data.Length) {
							front = 0;
						}	
					}
					else if ((i % 3) == 0) {
						profileData[i] = data[back];
						back--;
						if (back == 0) {
							back = data.Length - 1;
						}
					}
					else if ((i % 4) == 0) {
						profileData[i] = data[back];
						back--;
						if (back == 0) {
							back = data.Length - 1;
						}
					}
					else if ((i % 5) == 0) {
						profileData[i] = data[front];
						front++;
						if (front >= data.Length) {
							front = 0;
						}
					}
					else if ((i % 6) == 0) {
						profileData[i] = data[front];
						front++;
						if (front >= data.Length) {
							front = 0;
						}
					}
					else if ((i % 7) == 0) {
						profileData[i] = data[back];
						back--;
						if (back == 0) {
							back = data.Length - 1;
						}
					}
					else if ((i % 8) == 0) {
						profileData[i] = data[back];
						back--;
						if (back == 0) {
							back = data.Length - 1;
						}
					}
					else if ((i % 9) == 0) {
						profileData[i] = data[front];
						front++;
						if (front >= data.Length) {
							front = 0;
						}
					}
					else if ((i % 10) == 0) {
						profileData[i] = data[front];
						front++;
						if (front >= data.Length) {
							front = 0;
						}
					}
					else {
						profileData[i] = data[back];
						back--;
						if (back == 0) {
							back = data.Length - 1;
						}
					}
					i++;
				}
				// The result always has 128 characters whatever the answer lengths; when data is
				// short, wrapping reuses its characters.
				p.SetData(profileData);
				return p;
			}
}
}
