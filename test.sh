#!/bin/bash
# Builds and starts the application as run.sh does, checks its jobs with curl, then stops it.
cd "$(dirname "$0")"
./run.sh &
server=$!
trap 'kill $server; wait $server' EXIT
url=http://127.0.0.1:8080
for i in $(seq 300); do curl -sf -o /dev/null $url/ && break; sleep 1; done
files=$(mktemp -d)
guid() { cat /proc/sys/kernel/random/uuid; }
saved() { cmp -s "$files/$1" "E:\\TempFiles\\$2\\$1"; }
post() { [ "$(curl -s -F "file=@$files/$1" "$url/Home/SaveFile?id=$2")" = Uploadcomplete ] && saved $1 $2; }

first=$(guid)
upload() {
	echo "a text file" > $files/a.txt
	head -c 3000 /dev/urandom > $files/b.bin
	post a.txt $first && post b.bin $(guid)
}

progress() {
	[ "$(curl -s $url/Home/Status/$first)" = '{"success":true,"percent":100}' ] &&
	curl -s $url/Home/Status/$(guid) | grep -q '"percent":-1' &&
	curl -s -D - -o /dev/null -H "X-Requested-With: XMLHttpRequest" $url/Home/Status/$first | grep -qi '^Cache-Control: no-cache, no-store'
}

second_upload_under_used_id() {
	echo "another text" > $files/other
	[ "$(curl -s -o /dev/null -w '%{http_code}' -F "file=@$files/other;filename=a.txt" "$url/Home/SaveFile?id=$first")" = 500 ] && saved a.txt $first
}

page() {
	curl -s $url/ > $files/page
	form=$(grep -o 'UploadFile/[0-9a-f-]*' $files/page | cut -d/ -f2)
	[ -n "$form" ] && grep -q "Status/$form" $files/page && ! curl -s $url/ | grep -q "$form"
}

form() {
	id=$(guid)
	curl -s $url/Home/UploadFile/$id > $files/form
	grep -q 'method="post"' $files/form && grep -q 'enctype="multipart/form-data"' $files/form && grep -q "action=\"/Home/SaveFile?id=$id\"" $files/form
}

# 196411 bytes make the second body exactly three 65536-byte blocks, and curl's body four bytes more
large_file_with_both_boundaries() {
	for size in 200000 196411; do
		head -c $size /dev/urandom > $files/large.bin
		post large.bin $(guid) || return 1
		boundary=----WebKitFormBoundary0123456789abcdef id=$(guid)
		{ printf -- "--$boundary\r\nContent-Disposition: form-data; name=\"file\"; filename=\"large.bin\"\r\nContent-Type: application/octet-stream\r\n\r\n"
			cat $files/large.bin; printf -- "\r\n--$boundary--\r\n"; } > $files/body
		curl -s -o /dev/null --data-binary @$files/body -H "Content-Type: multipart/form-data; boundary=$boundary" "$url/Home/SaveFile?id=$id"
		saved large.bin $id || return 1
	done
}

passed=0 failed=0
for check in upload progress second_upload_under_used_id page form large_file_with_both_boundaries; do
	if $check; then passed=$((passed + 1)); echo "passed: $check"; else failed=$((failed + 1)); echo "FAILED: $check"; fi
done
rm -rf $files
echo "$passed passed, $failed failed"
[ $failed = 0 ]
