/*
 * Picks which playbook plays the settings window can show, and opens the playbook dialog for them.
 * Plays are filtered on id, destination and category. Each kept play is deep-copied with every
 * string rewritten for this platform. The entry methods all hand off to ShowPlaybookAsync, and the
 * preview entry refuses to run with an engine attached.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.Win32;
using Windows.ApplicationModel.DataTransfer;
using Windows.System;

namespace Relay.Settings;

public partial class MainWindow : Window
{

    private static bool IsSupportedPlaybookPlay(JsonNode play){
        // Text falls back to an empty string, so a play that lacks id, destination or category is
        // not rejected on that field.
        return play!=null&&Text(play,"id","") is not ("customSkill" or "codingAgent")&&Text(play,"destination","")!="skills"&&Text(play,"category","")!="actions";
    }

    private static string PlaybookPlatformText(string text){
        // Platformize runs first, then the screen-recording note is stripped from its output. The
        // fixed phrase swaps, such as People page to Contacts page, apply to what remains.
        return L10n.WithoutScreenRecordingNote(L10n.Platformize(text)).Replace("这台Mac","这台电脑").Replace("People 页","「联系人」页").Replace("People page","Contacts page").Replace("「通用」页","「设置」页").Replace("和执行动作","和个人偏好");
    }

    /// <summary>
    /// Every node returned is new, because a JsonNode already inside the home tree cannot be added
    /// to a second parent. Null in gives null out.
    /// </summary>
    private static JsonNode AdaptPlaybookValue(JsonNode value){
        if(value is JsonValue scalar&&scalar.TryGetValue<string>(out var text))return JsonValue.Create(PlaybookPlatformText(text));
        if(value is JsonArray items)return new JsonArray(items.Select(AdaptPlaybookValue).ToArray());
        if(value is JsonObject fields){var copy=new JsonObject();foreach(var pair in fields)copy[pair.Key]=AdaptPlaybookValue(pair.Value);return copy;}
        return value?.DeepClone();
    }

    private static List<JsonNode> AvailablePlaybookPlays(JsonNode home){
        var plays=home?["plays"] as JsonArray??new JsonArray();
        return plays.Where(IsSupportedPlaybookPlay).Select(AdaptPlaybookValue).ToList();
    }

    private static JsonNode FeaturedPlaybookPlay(JsonNode home){
        var plays=home?["plays"] as JsonArray??new JsonArray();
        if(plays.Count==0)return null;
        // With 4 plays and featured 7, start clamps to 3 and the scan visits indexes 3, 0, 1 and
        // 2, returning the first supported play in adapted form.
        int start=(int)Math.Clamp(Count(home,"featured"),0L,plays.Count-1);
        for(int i=0;i<plays.Count;i++){var play=plays[(start+i)%plays.Count];if(play!=null&&IsSupportedPlaybookPlay(play))return AdaptPlaybookValue(play);}
        return null;
    }

    private async Task LibraryAsync(JsonNode home,Func<string,string,string> L){
        await ShowPlaybookAsync(home,null,true,null);
    }

    private async Task DetailAsync(JsonNode play,Func<string,string,string> L){
        await ShowPlaybookAsync(state["home"],play,true,null);
    }

    private Task<PlaybookResult> PreviewPlaybookAsync(string playId,Func<PlaybookSession,Task> inspect,bool animateDemo=false){
        if(!preview||engine!=null)throw new InvalidOperationException("Playbook preview must not connect to the engine.");
        JsonNode initial=null;
        // The id is looked up among supported, adapted plays, so an unsupported id throws just
        // like an unknown one. A null id opens with no initial play.
        if(playId!=null)initial=AvailablePlaybookPlays(state["home"]).FirstOrDefault(p=>Text(p,"id","")==playId)??throw new InvalidOperationException("Playbook preview requested an unavailable play: "+playId);
        return ShowPlaybookAsync(state["home"],initial,animateDemo,inspect);
    }
}
