// A Fi script: functions, loops, a condition and a template; the values it computes are shown in a window.
square(n){return n*n}
total=0
for(v in [1,2,3,4]){total+=square(v)}
fact=1
i=1
while(i<=5){fact*=i
i+=1}
if(total>20){size="big"}else{size="small"}
row=`<label left=12 top=${top}>${name}: ${value}</label>`
rows=row({top=12, name="Sum of squares of 1..4", value=total})
rows+=row({top=42, name="5 factorial", value=fact})
rows+=row({top=72, name="The sum is", value=size})
greet=`Hello ${who}!`
rows+=row({top=102, name="Template", value=greet({who="Calnodex"})})
Window("Script values", rows)
Message("total=" + total + ", fact=" + fact + ", size=" + size)
