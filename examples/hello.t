Window("Demo", '<label id="msg" left=12 top=12>Not clicked</label><btn left=12 top=50 onclick="#msg.text=`Clicked`">Click me</btn><txbox left=12 top=100 placeholder="Type here" />')
