/*
 * Guesses whether a post body is ASCII art. It finds the body's span of non-blank lines, then
 * measures what share of the characters in the middle three lines come from a fixed drawing set.
 */
using System.Collections.Generic;
using System.Linq;

using Ixrodor;

namespace Ixrodor {
	public static class BbsUtility {
		static readonly Dictionary<char, char> UsefulArtChars = (@"　	 ""\#$%&'()-=~|^{}[]`*@:;_/><.,─│┌┐┘└├┬┤┴┼━┃┏┓┛┗┣┳┫┻╋┠┯┨┷┿┝┰┥┸╂＿_￣-|∥［］「」=＝二≡三＼丶ヽヾゝゞ（(巛<＜《へヘﾍミﾐ／/丿ノﾉソｿ）)>＞》〆⊿彡∠∧∨□■◇◆△▲▽▼○●☆★◎↑→←↓＋－±×÷＝≠≡≒＜＞≦≧≪≫∞∽∝√∠⊥⌒∂∫∬∴∵∧∨￢⇒⇔∀∃♂♀∈∋⊆⊇⊂⊃∪∩∇＃＆＊＠§※〒〓◯♯♭♪†‡¶￥＄℃￠￡％Å‰°′″αβγδεζηθικλμνξοπρστυφχψωΑΒΓΔΕΖΗΘΙΚΛΜΝΞΟΠΡΣΤΥΦΧΨΩイ彳匚亠工エｴ斤廿个┬〒┴ΠΤ口∞∽∝∩∪Uuυιθσρδбъ0Ц庁丁了ＴT凵tアｱ∂6６".
															ToCharArray().
															Distinct().
															ToDictionary(c => c, c => c));

		public static bool IsAsciiArt(string[] body) {
			int index = 0;
			int center = body.Length / 2;
			int i;
			for(i = 0; i < center; i++) if(!body[i].IsBlank()) break;
			index = i;
			for(i = body.Length - 1; i >= center; i--) if(!body[i].IsBlank()) break;
			var row = i - index + 1;
			if(row < 4) return false;

			center = (i + index) / 2;
			index = center - 1;
			i = center + 1;
			var totalChar = 0;
			var usefulChar = 0;
			for(var l = index; l <= i; l++) {
				var line = body[l];
				totalChar += line.Length;
				for(int j = 0; j < line.Length; j++) {
					if(UsefulArtChars.ContainsKey(line[j])) usefulChar++;
				}
			}
			// Fewer than 24 characters rejects the body; otherwise 18 drawing characters out of 30
			// gives 60 percent and counts as art.
			if(totalChar < 3 * 4 * 2) return false;
			return (100 * usefulChar / totalChar) >= 60;
		}
	}
}
