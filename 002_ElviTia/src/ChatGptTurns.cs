/*
 * Holds a JavaScript snippet that, for one role, finds headings reading "You said" or "ChatGPT
 * said" and climbs from each to the nearest ancestor that holds an image or text besides that
 * heading, returning those ancestors as the turn roots.
 */
namespace ElviTia;

/// <summary>
/// A heading gets no root if the climb first reaches an ancestor containing a second role heading.
/// </summary>
public static class ChatGptTurns
{
    /// <summary>Selects role-labelled turns from parent headings instead of hashed Tailwind classes.</summary>
    public const string Dom = """
        function headingTurns(role){
         const wanted=role==='user'?/^You said:?$/i:/^ChatGPT said:?$/i;
         const headings=[...document.querySelectorAll('h1,h2,h3,h4,h5,h6,[role="heading"]')];
         const roots=[];
         for(const heading of headings.filter(h=>wanted.test(h.textContent.trim()))){
          for(let e=heading.parentElement;e&&e!==document.body&&e!==document.documentElement;e=e.parentElement){
           const contained=headings.filter(h=>e.contains(h)&&/^(You|ChatGPT) said:?$/i.test(h.textContent.trim()));
           if(contained.length!==1)break;
           // Stop at the first actual message body, never its conversation/composer ancestor.
           const content=(e.textContent||'').replace(heading.textContent,'').trim();
           if(e.querySelector('img')||content.length>0){roots.push(e);break;}
          }
         }
         return roots;
        }
        """;
}
